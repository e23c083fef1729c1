using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Xunit;
using static SyveRel.Tests.Helpers;

namespace SyveRel.Tests {
  // ---- İşlerin dayandığı kurallar ----
  public class RuleTests {
    [Fact]
    public void NewerComparesThreeNumericParts() {
      Assert.True(Updates.Newer("2.10.0", "2.9.5"));
      Assert.False(Updates.Newer("2.9.5", "2.10.0"));
      Assert.False(Updates.Newer("2.1.0", "2.1.0"));
      Assert.False(Updates.Newer("3.0", "2.0.0"));
      Assert.False(Updates.Newer("v3.0.0", "2.0.0"));
      Assert.Null(Updates.ParseVersion("1.2.3.4"));
      Assert.Null(Updates.ParseVersion("12345.0.0"));
    }

    [Fact]
    public void SafeUrlTakesHttpsAndLoopbackHttpOnly() {
      Assert.NotNull(Program.SafeUrl("https://guncelleme.example/pdf/"));
      Assert.NotNull(Program.SafeUrl("http://127.0.0.1:8000/"));
      Assert.Null(Program.SafeUrl("http://127.0.0.2/"));
      Assert.Null(Program.SafeUrl("http://guncelleme.example/"));
      Assert.Null(Program.SafeUrl("https://kim:sifre@guncelleme.example/"));
      Assert.Null(Program.SafeUrl("ftp://127.0.0.1/"));
      Assert.Null(Program.SafeUrl("/yerel/yol"));
      Assert.Null(Program.SafeUrl(null));
    }

    [Fact]
    public void SignatureWithAnOverlongScalarIsRefused() {
      var key = NewKey();
      byte[] pub = key.GeneratePublicKey().GetEncoded(), message = Encoding.UTF8.GetBytes("surum");
      byte[] sig = Sign(key, message);
      Assert.True(Ed25519.Verify(pub, message, sig));
      // s + L passes the same equation, so only the range check refuses it.
      BigInteger l = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
      BigInteger s = new BigInteger(sig.Skip(32).Concat(new byte[1]).ToArray()) + l;
      byte[] twin = sig.Take(32).Concat(s.ToByteArray().Concat(new byte[32]).Take(32)).ToArray();
      Assert.False(Ed25519.Verify(pub, message, twin));
    }

    [Fact]
    public void LockVerifiedHoldsOnlyAMatchingFileAgainstWriters() {
      string file = Path.Combine(Temp(), "kurulum.exe");
      File.WriteAllText(file, "kurulum");
      Assert.Null(Updates.LockVerified(file, new string('0', 64)));
      Assert.Null(Updates.LockVerified(file + ".yok", Sha256(File.ReadAllBytes(file))));
      using (var kilit = Updates.LockVerified(file, Sha256(File.ReadAllBytes(file)).ToUpperInvariant())) {
        Assert.NotNull(kilit);
        Assert.Throws<IOException>(() => File.OpenWrite(file).Dispose());
        File.ReadAllBytes(file);
      }
      File.OpenWrite(file).Dispose();
    }

    [Fact]
    public void InstalledVersionReadsTheMatchingUninstallEntry() {
      try {
        Installed("2.0.0", "\"/opt/Belvaro PDF\"", "Belvaro PDF");
        Assert.Equal("2.0.0", Updates.InstalledVersion(out string location));
        Assert.Equal("/opt/Belvaro PDF", location);
        Installed("2.0.0", "/opt/baska", "Başka Program");
        Assert.Null(Updates.InstalledVersion(out location));
      } finally {
        Installed(null);
      }
    }

    [Fact]
    public void NormalizeGivesAFullFolderWithoutTrailingSeparator() {
      Assert.Equal("/opt/Point PDF", InstallFolder.Normalize("/opt/x/../Point PDF//"));
      Assert.Null(InstallFolder.Normalize(null));
      Assert.Null(InstallFolder.Normalize("  "));
      Assert.Null(InstallFolder.Normalize("Point PDF"));
      Assert.Null(InstallFolder.Normalize("/opt/\"Point PDF\""));
      Assert.Null(InstallFolder.Normalize("/opt/Point\0PDF"));
      Assert.Null(InstallFolder.Normalize("/"));
      Assert.Null(InstallFolder.Normalize("/opt/.."));
    }
  }
}
