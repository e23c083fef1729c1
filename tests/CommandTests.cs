using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static SyveRel.Tests.Helpers;

namespace SyveRel.Tests {
  // ---- Komut satırından işler ----
  public class CommandTests {
    [Fact]
    public void VerifyHoldsOnlyForTheSigningKeyAndFile() {
      var key = NewKey();
      string d = Temp(), file = Path.Combine(d, "a.bin"), sig = Path.Combine(d, "a.imza");
      string pub = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
      File.WriteAllText(file, "içerik");
      File.WriteAllText(sig, Convert.ToBase64String(Sign(key, File.ReadAllBytes(file))) + "\n");
      Assert.Equal(0, Run("--verify-key", file, sig, pub).Code);
      // The built-in key is the maker's, so a signature of this key is refused.
      Assert.Equal(1, Run("--verify", file, sig).Code);
      File.AppendAllText(file, ".");
      Assert.Equal(1, Run("--verify-key", file, sig, pub).Code);
    }

    [Fact]
    public void LockTestLocksOnlyAMatchingFile() {
      string file = Path.Combine(Temp(), "kurulum.exe");
      File.WriteAllText(file, "kurulum");
      var locked = Run("--kilit-dene", file, Sha256(File.ReadAllBytes(file)));
      Assert.Equal((0, "KILITLI"), (locked.Code, locked.Out.Trim()));
      Assert.Equal(1, Run("--kilit-dene", file, new string('0', 64)).Code);
    }

    [Fact]
    public void FolderTestPrintsTheNormalisedFolder() {
      string d = Temp();
      Assert.Equal(d + "\n", Run("--klasor-dene", d + "/x/../").Out);
      Assert.Equal(1, Run("--klasor-dene", "goreli/klasor").Code);
    }

    [Fact]
    public void TaskInstallKeepsTheCheckAndRemoveDeletesItOnce() {
      var env = new Dictionary<string, string> { ["SCHTASKS_DIR"] = Temp() };
      string kept = Path.Combine(env["SCHTASKS_DIR"], "Point PDF Guncelleme.xml");
      Assert.Equal(0, Run(env, "--gorev-kur").Code);
      string xml = File.ReadAllText(kept);
      Assert.Contains("<Command>" + Exe + "</Command><Arguments>--denetle</Arguments>", xml);
      Assert.Contains("<GroupId>S-1-5-32-545</GroupId>", xml);
      Assert.Equal(0, Run(env, "--gorev-kaldir").Code);
      Assert.False(File.Exists(kept));
      Assert.Equal(1, Run(env, "--gorev-kaldir").Code);
    }

    [Fact]
    public void TaskTestRegistersForThisUserUnderItsOwnName() {
      var env = new Dictionary<string, string> { ["SCHTASKS_DIR"] = Temp() };
      Assert.Equal(0, Run(env, "--gorev-dene").Code);
      string xml = File.ReadAllText(Path.Combine(env["SCHTASKS_DIR"], "Point PDF Guncelleme TEST.xml"));
      Assert.Contains("<UserId>" + Environment.UserDomainName + "\\" + Environment.UserName + "</UserId><LogonType>InteractiveToken</LogonType>", xml);
      Assert.Contains("<Arguments>--denetle</Arguments>", xml);
      // Remove deletes only the normal name.
      Assert.Equal(1, Run(env, "--gorev-kaldir").Code);
    }

    [Fact]
    public void UrlTestAcceptsLoopbackHttpAndRefusesOtherHttp() {
      Assert.Equal(0, Run("--url-dene", "http://127.0.0.1:8080/").Code);
      Assert.Equal(1, Run("--url-dene", "http://localhost:8080/").Code);
    }

    [Fact]
    public void BackgroundCheckStaysSilentOnAForeignSignature() {
      Installed("1.0.0");
      try {
        using (var server = new Server(SignedManifest())) {
          // A window would wait for the user; the run ends by itself with 0.
          Assert.Equal(0, Run("--denetle", "--hemen", "--url", server.Url).Code);
          Assert.Equal(new[] { "surum.json", "surum.json.imza" }, server.Asked);
        }
      } finally {
        Installed(null);
      }
    }
  }
}
