using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

// Windows, the registry entry and the stand-ins are shared by the tests, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyveRel.Tests {
  static class Helpers {
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Exe = Path.Combine(Dir, "SyveRel.exe");
    public const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>Runs the updater as a user would, under Mono, with stubs/ on PATH.</summary>
    public static (int Code, string Out) Run(Dictionary<string, string> env, params string[] args) {
      var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\""))) {
        UseShellExecute = false, RedirectStandardOutput = true
      };
      string stubs = Dir;
      while (!Directory.Exists(Path.Combine(stubs, "stubs"))) { stubs = Path.GetDirectoryName(stubs.TrimEnd('/')); }
      psi.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
      foreach (var kv in env ?? new Dictionary<string, string>()) { psi.EnvironmentVariables[kv.Key] = kv.Value; }
      using (var p = Process.Start(psi)) {
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(string.Join(" ", args)); }
        return (p.ExitCode, output.Result);
      }
    }

    public static (int Code, string Out) Run(params string[] args) { return Run(null, args); }

    public static string Temp() {
      string d = Path.Combine(Path.GetTempPath(), "syverel-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(d);
      return d;
    }

    public static byte[] Sign(Ed25519PrivateKeyParameters key, byte[] message) {
      var signer = new Ed25519Signer();
      signer.Init(true, key);
      signer.BlockUpdate(message, 0, message.Length);
      return signer.GenerateSignature();
    }

    public static Ed25519PrivateKeyParameters NewKey() { return new Ed25519PrivateKeyParameters(new SecureRandom()); }

    public static string Sha256(byte[] data) {
      using (var h = SHA256.Create()) { return string.Concat(h.ComputeHash(data).Select(x => x.ToString("x2"))); }
    }

    /// <summary>surum.json and its signature, made with a key that isn't the maker's.</summary>
    public static Dictionary<string, byte[]> SignedManifest() {
      byte[] body = Encoding.UTF8.GetBytes("{\"urun\":\"Point PDF\",\"surum\":\"9.0.0\",\"dosya\":\"Point-PDF-Kurulum-9.0.0.exe\"," +
          "\"sha256\":\"" + new string('a', 64) + "\",\"boyut\":10,\"tarih\":\"2026-12-01\",\"notlar\":[\"Yeni\"]}");
      return new Dictionary<string, byte[]> {
        ["surum.json"] = body,
        ["surum.json.imza"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(Sign(NewKey(), body))),
      };
    }

    /// <summary>Writes the uninstall entry that the installer leaves, or removes it when version is null.</summary>
    public static void Installed(string version, string location = null, string name = "Point PDF") {
      using (var root = Registry.CurrentUser.CreateSubKey(Uninstall)) {
        root.DeleteSubKeyTree("Point PDF", false);
        if (version == null) { return; }
        using (var key = root.CreateSubKey("Point PDF")) {
          key.SetValue("DisplayName", name);
          key.SetValue("DisplayVersion", version);
          if (location != null) { key.SetValue("InstallLocation", location); }
        }
      }
    }

    /// <summary>Runs the window's message loop until the task ends, as Application.Run would.</summary>
    public static void Pump(Func<bool> done) {
      var sw = Stopwatch.StartNew();
      while (!done()) {
        if (sw.Elapsed > TimeSpan.FromSeconds(60)) { throw new TimeoutException(); }
        Application.DoEvents();
        Thread.Sleep(10);
      }
    }
  }

  /// <summary>A static file server on 127.0.0.1 that notes what was asked of it.</summary>
  sealed class Server : IDisposable {
    readonly HttpListener listener = new HttpListener();
    public readonly string Url;
    public readonly List<string> Asked = new List<string>();

    public Server(Dictionary<string, byte[]> files) {
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
      probe.Stop();
      listener.Prefixes.Add(Url);
      listener.Start();
      Task.Run(() => {
        while (true) {
          HttpListenerContext c;
          try { c = listener.GetContext(); } catch { return; }
          string name = c.Request.Url.AbsolutePath.TrimStart('/');
          lock (Asked) { Asked.Add(name); }
          if (files.TryGetValue(name, out byte[] body)) {
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
          } else {
            c.Response.StatusCode = 404;
          }
          c.Response.Close();
        }
      });
    }

    public void Dispose() { listener.Close(); }
  }
}
