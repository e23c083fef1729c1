using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static SyveRel.Tests.Helpers;

namespace SyveRel.Tests {
  // ---- Pencereler ----
  public class WindowTests : IDisposable {
    readonly SynchronizationContext before = SynchronizationContext.Current;

    public WindowTests() {
      // Application.Run sets this context, so the window's awaits come back to its own thread.
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      Installed(null);
    }

    public void Dispose() {
      Installed(null);
      SynchronizationContext.SetSynchronizationContext(before);
    }

    static Manifest For(byte[] installer, string version) {
      return new Manifest {
        Version = version, File = "Point-PDF-Kurulum-" + version + ".exe", Sha256 = Sha256(installer),
        Size = installer.Length, Date = "01.12.2026", Notes = new[] { "Daha hızlı açılış" },
      };
    }

    static string Status(Form f) {
      return string.Join("|", f.Controls.OfType<Label>().Select(l => l.Text));
    }

    static Button Action(Form f) { return f.Controls.OfType<Button>().Single(); }

    [Fact]
    public void NotifyButtonsTellWhetherToInstall() {
      var m = new Manifest { Version = "2.1.0", Date = "01.12.2026", Notes = new[] { "Yeni" } };
      foreach (var (button, install) in new[] { ("Şimdi kur", true), ("Sonra", false) }) {
        var f = new NotifyForm(m, "2.0.0");
        f.Show();
        f.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        Assert.Equal(install, f.Install);
        Assert.False(f.Visible);
      }
    }

    [Fact]
    public void SetupShowsTheSignatureMessageOfAForeignManifest() {
      using (var server = new Server(SignedManifest()))
      using (var f = new SetupForm(server.Url, false, true)) {
        f.Show();
        Pump(() => Status(f).Contains("imzası doğrulanamadı"));
        Assert.False(Action(f).Visible);
      }
    }

    [Fact]
    public void SetupOffersAnActionByInstalledVersion() {
      var m = For(new byte[1], "2.1.0");
      foreach (var (installed, reinstall, action) in new[] {
          (null, false, "Kur"), ("2.0.0", false, "Güncelle"), ("2.1.0", false, null), ("2.1.0", true, "Yeniden kur") }) {
        Installed(installed);
        using (var f = new SetupForm("https://127.0.0.1/", reinstall, false)) {
          f.Offer(m);
          Assert.Equal(action ?? "", Action(f).Text);
        }
      }
    }

    /// <summary>Runs the window's install action against a server of the installer; gives the last status.</summary>
    static string Install(Manifest m, byte[] installer) {
      string[] downloads = Directory.GetDirectories(Path.GetTempPath(), "PointPDF-kurulum-*");
      using (var server = new Server(new Dictionary<string, byte[]> { [m.File] = installer }))
      using (var f = new SetupForm(server.Url, false, false)) {
        f.Offer(m);
        var install = f.Install();
        Pump(() => install.IsCompleted);
        Assert.Equal(downloads, Directory.GetDirectories(Path.GetTempPath(), "PointPDF-kurulum-*"));
        return Status(f);
      }
    }

    [Fact]
    public void SetupUpdatesThroughTheVerifiedInstaller() {
      byte[] installer = File.ReadAllBytes(Path.Combine(Dir, "Point-PDF-Kurulum.exe"));
      string folder = Path.Combine(Temp(), "Point PDF");
      Installed("2.0.0", folder + "/");
      Assert.Contains("Kurulum tamamlandı.", Install(For(installer, "2.1.0"), installer));
      Assert.Equal("2.1.0", Updates.InstalledVersion(out string location));
      Assert.Equal(folder, location);
      Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void SetupRunsNothingOnAWrongHash() {
      byte[] installer = File.ReadAllBytes(Path.Combine(Dir, "Point-PDF-Kurulum.exe"));
      var m = For(installer, "2.1.0");
      m.Sha256 = new string('0', 64);
      Assert.Contains("İndirilen dosya doğrulanamadı.", Install(m, installer));
      Assert.Null(Updates.InstalledVersion(out _));
    }

    [Fact]
    public void SetupAsksToCloseARunningProgramFirst() {
      string app = Path.Combine(Temp(), "Point PDF");
      File.Copy("/bin/sleep", app);
      using (var running = Process.Start(app, "30"))
      using (var server = new Server(new Dictionary<string, byte[]>()))
      using (var f = new SetupForm(server.Url, false, false)) {
        try {
          f.Offer(For(new byte[1], "2.1.0"));
          Assert.True(f.Install().IsCompleted);
          Assert.Contains("Kurulumdan önce programı kapatın.", Status(f));
          Assert.Empty(server.Asked);
        } finally {
          running.Kill();
        }
      }
    }

    [Fact]
    public void InstallerArgsCarryTheInstalledFolderAndExtra() {
      Assert.Equal("/SILENT /SUPPRESSMSGBOXES /NORESTART\n", Run("--arguman-dene", "-").Out);
      Installed("2.0.0", "/opt/Point PDF/");
      Assert.Equal("/SILENT /SUPPRESSMSGBOXES /NORESTART /DIR=\"/opt/Point PDF\" /LOG\n", Run("--arguman-dene", "/LOG").Out);
    }

    [Fact]
    public void PreviewWritesAPngOrFails() {
      string png = Path.Combine(Temp(), "pencere.png");
      Assert.Equal(0, Run("--onizleme", png).Code);
      Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
      Assert.Equal(1, Run("--onizleme", Path.Combine(png + ".yok", "pencere.png")).Code);
    }

    [Fact]
    public void SetupOpensCentred() {
      Assert.Equal(0, Run("--merkez-dene").Code);
    }
  }
}
