/*
 * Runs an update checker for an installed Windows program and offers to install a newer version.
 * Command-line switches either run small test entry points and exit with a code, start a
 * background check (the one the scheduled task uses), or open a setup window. The background path
 * fetches a manifest and accepts it only if an Ed25519 signature over the exact downloaded bytes
 * verifies against the embedded key; it then checks the fields by pattern and range. It compares
 * the manifest's version with the one found in the Windows uninstall registry, asks through
 * NotifyForm, and on consent starts a temp copy of this executable. ScheduledTask registers or
 * deletes the recurring task through schtasks.exe.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyveRel {
  // ---- Ed25519 imza doğrulama ------------------------------------------------
  static class Ed25519 {
    /// <summary>
    /// P is the field prime 2^255−19, and every coordinate is reduced modulo it; L is the group
    /// order, and a signature's scalar must be below it.
    /// </summary>
    static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    static readonly BigInteger D = Mod(new BigInteger(-121665) * Inv(121666));
    static readonly BigInteger I = BigInteger.ModPow(2, (P - 1) / 4, P);
    /// <summary>
    /// Points are extended coordinates (X, Y, Z, T) with x = X/Z, y = Y/Z and T = XY/Z.
    /// </summary>
    static readonly BigInteger[] B = BasePoint();

    static BigInteger Mod(BigInteger x) {
      // C# % keeps the sign of the dividend, so −3 % P gives −3; adding P maps it to P−3 and keeps
      // results in [0, P).
      BigInteger r = x % P;
      return r.Sign >= 0 ? r : r + P;
    }

    static BigInteger Inv(BigInteger x) {
      // By Fermat, x^(P−2) is the inverse of any nonzero x; an input of zero returns zero instead
      // of throwing.
      return BigInteger.ModPow(Mod(x), P - 2, P);
    }

    static BigInteger[] BasePoint() {
      // The base point has y = 4/5 and the even x.
      BigInteger y = Mod(4 * Inv(5));
      BigInteger x = RecoverX(y, false);
      return new[] { x, y, BigInteger.One, Mod(x * y) };
    }

    static BigInteger RecoverX(BigInteger y, bool sign) {
      // Solves −x²+y² = 1+d·x²·y² for x², giving (y²−1)/(d·y²+1).
      BigInteger xx = Mod((y * y - 1) * Inv(D * y * y + 1));
      // x = 0 has no odd form, so a set sign bit with x² = 0 is rejected.
      if (xx.IsZero) {
        if (sign) { throw new ArgumentException("geçersiz nokta"); }
        return BigInteger.Zero;
      }
      // Because P ≡ 5 mod 8, xx^((P+3)/8) squares to either xx or −xx; the second case is fixed
      // with I, and if neither holds the y is not on the curve.
      BigInteger x = BigInteger.ModPow(xx, (P + 3) / 8, P);
      if (!Mod(x * x - xx).IsZero) { x = Mod(x * I); }
      if (!Mod(x * x - xx).IsZero) { throw new ArgumentException("geçersiz nokta"); }
      // sign asks for an odd x; P is odd, so P−x flips parity. Example: x = 4 with sign true
      // becomes P−4, which is odd.
      if (x.IsEven == sign) { x = P - x; }
      return x;
    }

    static BigInteger[] Add(BigInteger[] p, BigInteger[] q) {
      // Extended-coordinate addition for the a = −1 twisted Edwards form; it is also correct when
      // p equals q, so Mul doubles with it.
      BigInteger a = Mod((p[1] - p[0]) * (q[1] - q[0]));
      BigInteger b = Mod((p[1] + p[0]) * (q[1] + q[0]));
      BigInteger c = Mod(p[3] * 2 * D * q[3]);
      BigInteger d = Mod(p[2] * 2 * q[2]);
      // e to h stay unreduced; only the four output products are reduced.
      BigInteger e = b - a, f = d - c, g = d + c, h = b + a;
      return new[] { Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h) };
    }

    static BigInteger[] Mul(BigInteger s, BigInteger[] p) {
      // acc starts as the identity (0,1,1,0), so s = 0 returns it. Bits are taken from the low
      // end: for s = 5 (101b), acc gets p and then 4p, giving 5p.
      var acc = new[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
      while (s > 0) {
        if (!s.IsEven) { acc = Add(acc, p); }
        p = Add(p, p);
        s >>= 1;
      }
      return acc;
    }

    static BigInteger FromLittleEndian(byte[] bytes) {
      // The appended zero byte keeps BigInteger from reading a set top bit as negative, so the
      // bytes are taken as an unsigned little-endian number.
      return new BigInteger(bytes.Concat(new byte[1]).ToArray());
    }

    static BigInteger[] Decode(byte[] s) {
      if (s.Length != 32) { throw new ArgumentException("uzunluk"); }
      // Clearing the sign bit on a copy leaves the caller's array intact; Verify hashes the
      // untouched R bytes afterwards.
      byte[] copy = (byte[])s.Clone();
      bool sign = (copy[31] & 0x80) != 0;
      copy[31] &= 0x7F;
      BigInteger y = FromLittleEndian(copy);
      // A y at or above P is a non-canonical encoding and is rejected.
      if (y >= P) { throw new ArgumentException("geçersiz nokta"); }
      BigInteger x = RecoverX(y, sign);
      return new[] { x, y, BigInteger.One, Mod(x * y) };
    }

    static bool Equal(BigInteger[] p, BigInteger[] q) {
      // Compares projective points by cross-multiplying, X1·Z2 = X2·Z1 and Y1·Z2 = Y2·Z1, with no
      // division.
      return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
    }

    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature) {
      try {
        // Invalid points, bad lengths and null arrays all end in false; exceptions are caught
        // below.
        if (publicKey.Length != 32 || signature.Length != 64) { return false; }
        BigInteger[] a = Decode(publicKey);
        byte[] rBytes = signature.Take(32).ToArray();
        BigInteger[] r = Decode(rBytes);
        BigInteger s = FromLittleEndian(signature.Skip(32).ToArray());
        // Rejecting s ≥ L allows only one scalar encoding per signature.
        if (s >= L) { return false; }
        byte[] digest;
        using (var sha = SHA512.Create()) {
          // h = SHA-512(R ‖ A ‖ message) mod L, with R and A taken as their raw 32-byte encodings.
          digest = sha.ComputeHash(rBytes.Concat(publicKey).Concat(message).ToArray());
        }
        BigInteger h = FromLittleEndian(digest) % L;
        // Accepts when [s]B equals R + [h]A, using projective equality.
        return Equal(Mul(s, B), Add(r, Mul(h, a)));
      } catch {
        return false;
      }
    }
  }

  static class Program {
    /// <summary>
    /// Base64 of the 32-byte verification key used by --verify and FetchManifest.
    /// </summary>
    internal const string UpdatePublicKey = "mD/l6hGjpJWFLdF2yHs76LKw4SuyxcjoWazK9bXfG1Y=";
    internal const string DefaultUrl = "https://updates.example/pdf-guncelleme/";
    internal const string TaskName = "Point PDF Guncelleme";

    [STAThread]
    static int Main(string[] args) {
      // --verify file sigfile: exit 0 when the base64 signature in sigfile matches the file under
      // the embedded key, otherwise 1; read and base64 errors are not caught here.
      if (args.Length == 3 && args[0] == "--verify") {
        byte[] key = Convert.FromBase64String(UpdatePublicKey);
        byte[] file = File.ReadAllBytes(args[1]);
        byte[] sig = Convert.FromBase64String(File.ReadAllText(args[2]).Trim());
        return Ed25519.Verify(key, file, sig) ? 0 : 1;
      }
      // Same check as --verify, but the base64 key comes from the fourth argument.
      if (args.Length == 4 && args[0] == "--verify-key") {
        byte[] key = Convert.FromBase64String(args[3]);
        byte[] file = File.ReadAllBytes(args[1]);
        byte[] sig = Convert.FromBase64String(File.ReadAllText(args[2]).Trim());
        return Ed25519.Verify(key, file, sig) ? 0 : 1;
      }
      if (args.Length == 3 && args[0] == "--kilit-dene") {
        // --kilit-dene path hash keeps the file open for five seconds with read-only sharing after
        // printing KILITLI, so other processes can read it but cannot write it while it is held.
        using (FileStream kilit = Updates.LockVerified(args[1], args[2])) {
          if (kilit == null) {
            return 1; // kilit yok, hash uyuşmuyor, dosya yok
          }
          Console.WriteLine("KILITLI"); // denetlenen dosya kilitlendi
          Console.Out.Flush();
          Thread.Sleep(5000); // denetimin tamamlanmasını kilidi tutarak bekle, sonra bırak
          return 0;
        }
      }
      if (args.Length == 2 && args[0] == "--onizleme") {
        Application.EnableVisualStyles();
        return SetupForm.RenderPreview(args[1]);
      }
      if (args.Length == 1 && args[0] == "--merkez-dene") {
        return SetupForm.CenterCheck();
      }
      if (args.Length == 2 && args[0] == "--klasor-dene") {
        string k = InstallFolder.Normalize(args[1]);
        if (k == null) { return 1; }
        Console.WriteLine(k);
        return 0;
      }
      // Kuruluma verilen ek argümanları, arayüz açılmadan döndürür
      if (args.Length == 2 && args[0] == "--arguman-dene") {
        using (var f = new SetupForm("https://127.0.0.1/", false, false)) {
          // An argument of "-" is passed as null.
          Console.WriteLine(f.InstallerArgs(args[1] == "-" ? null : args[1]));
        }
        return 0;
      }
      // These switches match anywhere in args, and the checks run in order, so --gorev-kur wins
      // over --gorev-dene and --gorev-kaldir.
      if (args.Contains("--gorev-kur")) {
        return ScheduledTask.Install(Application.ExecutablePath);
      }
      if (args.Contains("--gorev-dene")) {
        return ScheduledTask.Install(Application.ExecutablePath, test: true);
      }
      if (args.Contains("--gorev-kaldir")) {
        return ScheduledTask.Remove();
      }
      if (args.Length == 2 && args[0] == "--url-dene") {
        return SafeUrl(args[1]) == null ? 1 : 0;
      }
      // TLS 1.2/1.3 is set only for the network paths below; the test switches above return before
      // this line.
      ServicePointManager.SecurityProtocol =
          SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      string url = SafeUrl(args.SkipWhile(a => a != "--url").Skip(1).FirstOrDefault()) ?? DefaultUrl;
      // FetchManifest appends file names directly, so the base must end with a slash.
      if (!url.EndsWith("/")) { url += "/"; }
      // --hemen skips Background's five-second start delay.
      if (args.Contains("--denetle")) { return Background(url, args.Contains("--hemen")); }
      Application.Run(new SetupForm(url, args.Contains("--yeniden"), !args.Contains("--acma")));
      return 0;
    }

    internal static string SafeUrl(string url) {
      // Rejects empty, relative, user-info-bearing and host-less URLs.
      Uri u; if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u) || u.UserInfo != "" || u.Host == "") { return null; }
      if (u.Scheme == Uri.UriSchemeHttps) { return url; }
      if (u.Scheme == Uri.UriSchemeHttp && u.HostNameType == UriHostNameType.IPv4 && u.Host == "127.0.0.1") { return url; }
      return null;
    }

    /// <summary>
    /// Zamanlanmış görev her denetimde bunu çalıştırır. Güncelleme yoksa ya da
    /// program açıksa hiçbir şey göstermeden biter; sormadan kurmaz, indirmez.
    /// </summary>
    static int Background(string url, bool now) {
      // The Local\ prefix scopes the mutex to the session; if another check already holds it,
      // first is false and this run exits quietly.
      using (var gate = new Mutex(true, @"Local\PointPDF-Guncelleme-Denetimi", out bool first)) {
        if (!first) { return 0; }
        if (!now) { Thread.Sleep(TimeSpan.FromSeconds(5)); }
        // The running-process check is repeated after the fetch, because the two downloads can
        // take up to 30 seconds each.
        if (Updates.AppRunning()) { return 0; }
        Manifest m;
        string installed;
        try {
          m = Updates.FetchManifest(url).GetAwaiter().GetResult();
          installed = Updates.InstalledVersion(out _);
        } catch {
          return 0; // Çevrimdışı ya da imza uymuyor: sessiz kalır
        }
        // Only a strictly newer manifest version prompts; a missing installation or an unparsable
        // version ends the run.
        if (installed == null || !Updates.Newer(m.Version, installed)) { return 0; }
        if (Updates.AppRunning()) { return 0; }
        var ask = new NotifyForm(m, installed);
        Application.Run(ask);
        if (!ask.Install) { return 0; }
        // The copy gets a random eight-hex-digit suffix, and the started process runs from that
        // copy rather than from this file.
        string kopya = Path.Combine(Path.GetTempPath(), "PointPDF-guncelleyici-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
        File.Copy(Application.ExecutablePath, kopya, true);
        // Quotes in the URL become %22 so the value cannot close the quoted argument; --acma
        // reaches Main as a flag for SetupForm.
        Process.Start(new ProcessStartInfo(kopya, "--acma --url \"" + url.Replace("\"", "%22") + "\"") { UseShellExecute = true });
        return 0;
      }
    }
  }

  // ---- Sürüm bilgisi ve kurulu sürümü okuma ----------------------------------
  internal sealed class Manifest {
    /// <summary>
    /// Date holds the dash-separated parts in reverse, dot-joined ("a-b-c" becomes "c.b.a"), and
    /// Notes keeps at most six strings.
    /// </summary>
    public string Version, File, Sha256, Date;
    public long Size;
    public string[] Notes = new string[0];
  }

  static class Updates {
    public static bool AppRunning() {
      return Process.GetProcessesByName("Point PDF").Length > 0;
    }

    /// <summary>
    /// surum.json ile onun imzasını indirir, imzayı doğrular, alanları denetler.
    /// Hepsı geçmezse Exception fırlatır.
    /// </summary>
    public static async Task<Manifest> FetchManifest(string baseUrl) {
      using (var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) }) {
        byte[] body = await http.GetByteArrayAsync(baseUrl + "surum.json");
        string sig = (await http.GetStringAsync(baseUrl + "surum.json.imza")).Trim();
        // The size limit is checked after the whole body is downloaded.
        if (body.Length > 64 * 1024) { throw new Exception("Sürüm bilgisi beklenenden büyük."); }
        // The signature covers the raw bytes and is checked before any parsing; bad base64 throws
        // and reaches the caller as an exception.
        if (!Ed25519.Verify(Convert.FromBase64String(Program.UpdatePublicKey), body, Convert.FromBase64String(sig))) {
          throw new Exception("Sürüm bilgisinin imzası doğrulanamadı. Güvenlik nedeniyle kurulum yapılmadı.");
        }
        // JSON arrays arrive as enumerable objects, so OfType<string> drops any non-string notes.
        var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
            Encoding.UTF8.GetString(body));
        object u, f, sh, s, d, n, p;
        var m = new Manifest {
          Version = o.TryGetValue("surum", out u) ? u as string : null,
          File = o.TryGetValue("dosya", out f) ? f as string : null,
          Sha256 = o.TryGetValue("sha256", out sh) ? sh as string : null,
          Size = o.TryGetValue("boyut", out s) ? Convert.ToInt64(s) : 0,
          Date = o.TryGetValue("tarih", out d) && d is string tarih
              ? string.Join(".", tarih.Split('-').Reverse()) : "",
          Notes = o.TryGetValue("notlar", out n) && n is System.Collections.IEnumerable notlar
              ? notlar.OfType<string>().Take(6).ToArray() : new string[0],
        };
        // One generic exception covers every failed field: the product name, an x.y.z version, the
        // installer file name pattern, 64 lowercase hex characters for SHA-256, and a size from 1
        // byte to 400 MiB.
        if (!(o.TryGetValue("urun", out p) && (p as string == "Point PDF" || p as string == "Belvaro PDF")) ||
            ParseVersion(m.Version) == null ||
            m.File == null || !Regex.IsMatch(m.File, @"^(?:Point|Belvaro)-PDF-Kurulum-[\d.]+\.exe$") ||
            m.Sha256 == null || !Regex.IsMatch(m.Sha256, "^[0-9a-f]{64}$") ||
            m.Size <= 0 || m.Size > 400L * 1024 * 1024) {
          throw new Exception("Sürüm bilgisi geçersiz.");
        }
        return m;
      }
    }

    /// <summary>
    /// Denetlenen dosyayı yalnız okumaya izin vererek açar ve karmayı aynı akıştan
    /// hesaplar. Karma uyuşursa açık akışı döndürür; olmayan ya da uyuşmayan
    /// dosyada null döner.
    /// </summary>
    public static FileStream LockVerified(string path, string sha256) {
      FileStream fs = null;
      try {
        // FileShare.Read blocks writers while the stream is open, and the hash is read from this
        // same stream, so the returned handle refers to the bytes that were checked.
        fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using (var h = SHA256.Create()) {
          string karma = string.Concat(h.ComputeHash(fs).Select(x => x.ToString("x2")));
          // The expected hash is lowercased; a null one becomes empty and never matches.
          if (karma == (sha256 ?? "").ToLowerInvariant()) { return fs; }
        }
      } catch {
      }
      // On a mismatch or any error the stream is closed and null is returned, so a non-null result
      // always means a matching, locked file.
      fs?.Dispose();
      return null;
    }

    /// <summary>Kurulu sürüm ve nereye kurulduğu. Bulunamazsa null.</summary>
    public static string InstalledVersion(out string location) {
      location = null;
      // The 64-bit view is searched before the 32-bit one, and LocalMachine before CurrentUser in
      // each; the first uninstall entry with a matching DisplayName wins.
      var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
      var hives = new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
      foreach (var view in views) {
        foreach (var hive in hives) {
          using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
          using (var root = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall")) {
            if (root == null) { continue; }
            foreach (string name in root.GetSubKeyNames()) {
              using (var key = root.OpenSubKey(name)) {
                // key?. covers subkeys that disappear or cannot be opened during enumeration.
                string disp = key?.GetValue("DisplayName") as string;
                if (disp != "Point PDF" && disp != "Belvaro PDF") { continue; }
                // Surrounding quotes are stripped from InstallLocation.
                location = (key.GetValue("InstallLocation") as string)?.Trim('"');
                return key.GetValue("DisplayVersion") as string;
              }
            }
          }
        }
      }
      return null;
    }

    public static int[] ParseVersion(string v) {
      var m = Regex.Match(v ?? "", @"^(\d{1,4})\.(\d{1,4})\.(\d{1,4})$");
      if (!m.Success) { return null; }
      return new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value) };
    }

    public static bool Newer(string a, string b) {
      var x = ParseVersion(a); var y = ParseVersion(b);
      if (x == null || y == null) { return false; }
      // Compares major, minor, then patch as numbers: "1.10.0" against "1.9.5" stops at 10 > 9 and
      // returns true. Equal versions return false.
      for (int i = 0; i < 3; i++) { if (x[i] != y[i]) { return x[i] > y[i]; } }
      return false;
    }
  }

  // ---- Zamanlanmış görev -----------------------------------------------------
  static class ScheduledTask {
    public static int Install(string exe, bool test = false) {
      // SecurityElement.Escape escapes XML special characters in the user name and the executable
      // path.
      Func<string, string> esc = s => System.Security.SecurityElement.Escape(s);
      // Test mode runs as the current user with an interactive token under a separate task name;
      // otherwise the task runs for the built-in Users group (S-1-5-32-545).
      string principal = test
          ? "<UserId>" + esc(Environment.UserDomainName + "\\" + Environment.UserName) + "</UserId><LogonType>InteractiveToken</LogonType>"
          : "<GroupId>S-1-5-32-545</GroupId>";
      string task = test ? Program.TaskName + " TEST" : Program.TaskName;
      // In test mode the logon trigger fires only for the current user; otherwise it fires at any
      // user's logon.
      string logon = test
          ? "<UserId>" + esc(Environment.UserDomainName + "\\" + Environment.UserName) + "</UserId>"
          : "";
      // Triggers fire two minutes after logon and daily, repeating every four hours; IgnoreNew
      // keeps a second run from starting while one is active, and each run passes --denetle.
      string xml =
          "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n" +
          "<Task version=\"1.3\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
          "  <RegistrationInfo><Author>Belvaro Yazılım</Author><Description>Belvaro PDF güncellemelerini denetler; yeni sürüm varsa kurmak isteyip istemediğinizi sorar.</Description></RegistrationInfo>\n" +
          "  <Triggers>\n" +
          "    <LogonTrigger><Enabled>true</Enabled>" + logon + "<Delay>PT2M</Delay></LogonTrigger>\n" +
          "    <CalendarTrigger><StartBoundary>2026-01-01T09:00:00</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>\n" +
          "      <Repetition><Interval>PT4H</Interval><Duration>P1D</Duration><StopAtDurationEnd>false</StopAtDurationEnd></Repetition></CalendarTrigger>\n" +
          "  </Triggers>\n" +
          "  <Principals><Principal id=\"Kullanicilar\">" + principal + "<RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\n" +
          "  <Settings>\n" +
          "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n" +
          "    <StartWhenAvailable>true</StartWhenAvailable><RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable><ExecutionTimeLimit>PT4H</ExecutionTimeLimit><Enabled>true</Enabled><Priority>7</Priority>\n" +
          "  </Settings>\n" +
          "  <Actions Context=\"Kullanicilar\"><Exec><Command>" + esc(exe) + "</Command><Arguments>--denetle</Arguments></Exec></Actions>\n" +
          "</Task>";
      string path = Path.Combine(Path.GetTempPath(), "pointpdf-gorev-" + Guid.NewGuid().ToString("N") + ".xml");
      try {
        // Encoding.Unicode writes UTF-16 to match the XML declaration.
        File.WriteAllText(path, xml, Encoding.Unicode);
        return Run("schtasks.exe", "/Create /F /TN \"" + task + "\" /XML \"" + path + "\"");
      } finally {
        // The temp XML is deleted whether or not schtasks succeeds; delete errors are ignored.
        try { File.Delete(path); } catch { }
      }
    }

    /// <summary>
    /// Deletes only the main task name, not the TEST one.
    /// </summary>
    public static int Remove() { return Run("schtasks.exe", "/Delete /F /TN \"" + Program.TaskName + "\""); }

    private static int Run(string exe, string args) {
      var p = Process.Start(new ProcessStartInfo(exe, args) {
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardOutput = true, RedirectStandardError = true
      });
      // Both streams are read asynchronously before waiting, so a full output pipe cannot stall
      // the child process.
      Task<string> so = p.StandardOutput.ReadToEndAsync();
      Task<string> se = p.StandardError.ReadToEndAsync();
      // A process that has not exited within 30 seconds yields exit code 1.
      p.WaitForExit(30_000);
      // The temp log is overwritten on each call with the command line and all output; a failed
      // write is ignored.
      try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "pointpdf-gorev.log"), exe + " " + args + Environment.NewLine + so.Result + se.Result); } catch { }
      return p.HasExited ? p.ExitCode : 1;
    }
  }

  // ---- Güncelleme bildirimi (sormadan kurmaz) --------------------------------
  sealed class NotifyForm : Form {
    internal static readonly Color Accent = Color.FromArgb(142, 198, 32);
    internal static readonly Color AccentInk = Color.FromArgb(21, 32, 10);
    internal static readonly Color Ink = Color.FromArgb(19, 22, 28);
    internal static readonly Color Muted = Color.FromArgb(81, 85, 93);
    internal static readonly Color Line = Color.FromArgb(224, 225, 228);
    /// <summary>
    /// Stays false unless the install button is clicked; the ✕ label, Sonra and Escape all close
    /// without setting it. Background reads it after Application.Run returns.
    /// </summary>
    public bool Install { get; private set; }

    public NotifyForm(Manifest m, string installed) {
      AutoScaleDimensions = new SizeF(96F, 96F);
      AutoScaleMode = AutoScaleMode.Dpi;
      Text = "Belvaro PDF güncellemesi";
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = true;            // Kullanıcı kaçıramasın diye görev çubuğunda kalır
      TopMost = true;
      StartPosition = FormStartPosition.Manual;
      BackColor = Color.White; Font = new Font("Segoe UI", 9.5F);
      string[] notes = m.Notes.Take(3).ToArray();
      // Each note takes 44 px plus an 8 px gap: three notes give a client height of 188 + 8 + 132
      // = 328.
      int notesH = notes.Length == 0 ? 0 : 8 + notes.Length * 44;
      ClientSize = new Size(400, 188 + notesH);
      // Places the window at the bottom-right of the working area on the cursor's screen, 16 px
      // in, using the Width and Height current at Load.
      Load += (s, e) => {
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
      };
      var strip = new Panel { Bounds = new Rectangle(0, 0, ClientSize.Width, 6), BackColor = Accent };
      var mark = new PictureBox { Bounds = new Rectangle(18, 20, 32, 32), SizeMode = PictureBoxSizeMode.Zoom };
      try { mark.Image = Icon.ExtractAssociatedIcon(Application.ExecutablePath).ToBitmap(); } catch { }
      var heading = new Label { Text = "Belvaro PDF güncellemesi hazır", Font = new Font("Segoe UI Semibold", 12F), ForeColor = Ink, AutoSize = true, Location = new Point(60, 18) };
      var sub = new Label { Text = "Yeni sürüm " + m.Version + (m.Date != "" ? " · " + m.Date : ""), ForeColor = Muted, AutoSize = true, Location = new Point(61, 44) };
      var cur = new Label { Text = "Bu bilgisayardaki sürüm: " + installed, ForeColor = Muted, AutoSize = true, Location = new Point(61, 63) };
      // The ✕ label serves as the close control, since the borderless form has no title bar.
      var x = new Label { Text = "✕", ForeColor = Muted, Font = new Font("Segoe UI", 10F), AutoSize = true, Location = new Point(ClientSize.Width - 30, 14), Cursor = Cursors.Hand };
      x.Click += (s, e) => Close();
      Controls.AddRange(new Control[] { strip, mark, heading, sub, cur, x });
      // Yenilikler: en fazla 3 satır
      int y = 94;
      foreach (string note in notes) {
        Controls.Add(new Label { Text = "✓", ForeColor = Color.FromArgb(74, 115, 17), Font = new Font("Segoe UI Semibold", 9.5F), AutoSize = true, Location = new Point(20, y) });
        Controls.Add(new Label { Text = note, ForeColor = Ink, Location = new Point(40, y), Size = new Size(ClientSize.Width - 58, 42) });
        y += 44;
      }
      var foot = new Label { Text = "Kurulum birkaç dakika sürer; Windows izin isteyebilir.", ForeColor = Muted, AutoSize = true, Location = new Point(20, y + 8) };
      // Both buttons sit 50 px above the bottom edge of the client size computed above.
      var later = new Button { Text = "Sonra", Size = new Size(96, 34), Location = new Point(ClientSize.Width - 236, ClientSize.Height - 50), FlatStyle = FlatStyle.Flat };
      later.FlatAppearance.BorderColor = Line;
      later.Click += (s, e) => Close();
      var go = new Button { Text = "Şimdi kur", Size = new Size(122, 34), Location = new Point(ClientSize.Width - 136, ClientSize.Height - 50), FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = AccentInk, Font = new Font("Segoe UI Semibold", 9.5F) };
      go.FlatAppearance.BorderSize = 0;
      go.Click += (s, e) => { Install = true; Close(); };
      Controls.AddRange(new Control[] { foot, later, go });
      // Enter triggers install; Escape acts like Sonra.
      AcceptButton = go; CancelButton = later;
      // Draws a one-pixel frame, since the borderless form has no edge of its own.
      Paint += (s, e) => { using (var pen = new Pen(Line)) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); };
      // Activating the form and focusing the install button lets Enter work at once.
      Shown += (s, e) => { Activate(); go.Focus(); };
    }
  }
}
