using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyveRel {
  // ---- Kurulum ve güncelleme penceresi ---------------------------------------
  sealed class SetupForm : Form {
    readonly string url, installed, location;
    readonly bool reinstall, open;
    readonly Label sub, status, notes;
    readonly ProgressBar bar;
    readonly Button action;
    Manifest manifest;
    Task<Manifest> fetch;

    public SetupForm(string url, bool reinstall, bool open) {
      this.url = url; this.reinstall = reinstall; this.open = open;
      installed = Updates.InstalledVersion(out location);
      AutoScaleDimensions = new SizeF(96F, 96F);
      AutoScaleMode = AutoScaleMode.Dpi;
      Text = "Belvaro PDF kurulumu";
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
      FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = Color.White; Font = new Font("Segoe UI", 9.5F);
      ClientSize = new Size(480, 340);
      var strip = new Panel { Bounds = new Rectangle(0, 0, ClientSize.Width, 6), BackColor = NotifyForm.Accent };
      var mark = new PictureBox { Bounds = new Rectangle(18, 20, 32, 32), SizeMode = PictureBoxSizeMode.Zoom };
      try { mark.Image = Icon.ExtractAssociatedIcon(Application.ExecutablePath).ToBitmap(); } catch { }
      var heading = new Label { Text = "Belvaro PDF", Font = new Font("Segoe UI Semibold", 12F), ForeColor = NotifyForm.Ink, AutoSize = true, Location = new Point(60, 18) };
      sub = new Label { ForeColor = NotifyForm.Muted, AutoSize = true, Location = new Point(61, 44) };
      var cur = new Label { Text = installed == null ? "Bu bilgisayarda kurulu değil." : "Bu bilgisayardaki sürüm: " + installed, ForeColor = NotifyForm.Muted, AutoSize = true, Location = new Point(61, 63) };
      status = new Label { Text = "Güncellemeler denetleniyor…", ForeColor = NotifyForm.Ink, Location = new Point(20, 96), Size = new Size(ClientSize.Width - 40, 40) };
      notes = new Label { ForeColor = NotifyForm.Ink, Location = new Point(20, 140), Size = new Size(ClientSize.Width - 40, 130) };
      bar = new ProgressBar { Bounds = new Rectangle(20, ClientSize.Height - 38, ClientSize.Width - 176, 10), Visible = false };
      action = new Button { Size = new Size(122, 34), Location = new Point(ClientSize.Width - 136, ClientSize.Height - 50), FlatStyle = FlatStyle.Flat, BackColor = NotifyForm.Accent, ForeColor = NotifyForm.AccentInk, Font = new Font("Segoe UI Semibold", 9.5F), Visible = false };
      action.FlatAppearance.BorderSize = 0;
      action.Click += async (s, e) => await Install();
      Controls.AddRange(new Control[] { strip, mark, heading, sub, cur, status, notes, bar, action });
      Paint += (s, e) => { using (var pen = new Pen(NotifyForm.Line)) e.Graphics.DrawLine(pen, 20, 86, ClientSize.Width - 20, 86); };
      // Nothing is fetched before the window is shown, so the preview and --arguman-dene stay offline.
      Shown += async (s, e) => await Check();
    }

    async Task Check() {
      Manifest m;
      try {
        m = await (fetch = Task.Run(() => Updates.FetchManifest(url)));
      } catch (Exception ex) {
        status.Text = ex.Message; // FetchManifest's messages are written for the user
        return;
      }
      Offer(m);
    }

    /// <summary>Yeni sürümü, notlarını ve yapılabilecek işi gösterir.</summary>
    internal void Offer(Manifest m) {
      manifest = m;
      sub.Text = "Son sürüm " + m.Version + (m.Date != "" ? " · " + m.Date : "");
      notes.Text = string.Join(Environment.NewLine, m.Notes.Select(n => "✓ " + n));
      bool newer = installed != null && Updates.Newer(m.Version, installed);
      status.Text = installed == null ? "Belvaro PDF bu bilgisayara kurulacak."
          : newer ? "Yeni bir sürüm hazır." : "Belvaro PDF güncel.";
      string act = installed == null ? "Kur" : newer ? "Güncelle" : reinstall ? "Yeniden kur" : null;
      action.Text = act ?? "";
      action.Visible = act != null;
    }

    /// <summary>
    /// İndirir, karmayı denetler, dosyayı kilitli tutarak kurulumu çalıştırır,
    /// sonra indirileni siler.
    /// </summary>
    internal async Task Install() {
      if (Updates.AppRunning()) {
        status.Text = "Belvaro PDF açık. Kurulumdan önce programı kapatın.";
        return;
      }
      action.Enabled = false;
      string dir = Path.Combine(Path.GetTempPath(), "PointPDF-kurulum-" + Guid.NewGuid().ToString("N").Substring(0, 8));
      string file = Path.Combine(dir, manifest.File);
      int code;
      try {
        Directory.CreateDirectory(dir);
        status.Text = "İndiriliyor…";
        bar.Value = 0; bar.Visible = true;
        await Download(url + manifest.File, file);
        // The lock keeps the checked bytes in place until the installer has exited.
        using (FileStream kilit = Updates.LockVerified(file, manifest.Sha256)) {
          if (kilit == null) {
            status.Text = "İndirilen dosya doğrulanamadı. Güvenlik nedeniyle kurulum yapılmadı.";
            return;
          }
          status.Text = "Kuruluyor… Windows izin isteyebilir.";
          using (var p = Process.Start(new ProcessStartInfo(file, InstallerArgs(null)) { UseShellExecute = true })) {
            await Task.Run(() => p.WaitForExit());
            code = p.ExitCode;
          }
        }
      } catch (Exception ex) {
        status.Text = ex.Message;
        return;
      } finally {
        bar.Visible = false; action.Enabled = true;
        try { Directory.Delete(dir, true); } catch { }
      }
      if (code != 0) {
        status.Text = "Kurulum tamamlanamadı (çıkış kodu " + code + ").";
        return;
      }
      action.Visible = false;
      status.Text = "Kurulum tamamlandı.";
      if (!open) { return; }
      try {
        Updates.InstalledVersion(out string at);
        Process.Start(new ProcessStartInfo(Path.Combine(at, "Point PDF.exe")) { UseShellExecute = true });
      } catch (Exception ex) {
        status.Text += " " + ex.Message;
      }
    }

    async Task Download(string from, string to) {
      using (var http = new HttpClient())
      using (var response = await http.GetAsync(from, HttpCompletionOption.ResponseHeadersRead)) {
        response.EnsureSuccessStatusCode();
        using (Stream body = await response.Content.ReadAsStreamAsync())
        using (var fs = File.Create(to)) {
          var buffer = new byte[81920];
          long total = 0;
          for (int n; (n = await body.ReadAsync(buffer, 0, buffer.Length)) > 0;) {
            total += n;
            if (total > manifest.Size) { throw new Exception("İndirilen dosya beklenenden büyük. Güvenlik nedeniyle kurulum yapılmadı."); }
            await fs.WriteAsync(buffer, 0, n);
            bar.Value = (int)(total * 100 / manifest.Size);
          }
        }
      }
    }

    /// <summary>Kurulum programının komut satırı: sessiz kurulum, kurulu klasör, ek argümanlar.</summary>
    public string InstallerArgs(string extra) {
      string args = "/SILENT /SUPPRESSMSGBOXES /NORESTART";
      string dir = InstallFolder.Normalize(location);
      if (dir != null) { args += " /DIR=\"" + dir + "\""; }
      if (!string.IsNullOrEmpty(extra)) { args += " " + extra; }
      return args;
    }

    /// <summary>Pencereyi göstermeden ilk hâliyle PNG olarak kaydeder. Kaydedemezse 1.</summary>
    public static int RenderPreview(string path) {
      using (var f = new SetupForm(Program.DefaultUrl, false, true))
      using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height)) {
        using (var g = Graphics.FromImage(bmp)) {
          g.Clear(f.BackColor);
          f.OnPaint(new PaintEventArgs(g, f.ClientRectangle));
        }
        // Each control is drawn on its own, bottom of the z-order first, because Mono's
        // DrawToBitmap leaves out child controls. The bar and the action are hidden at first.
        foreach (Control c in f.Controls.Cast<Control>().Reverse().Except(new Control[] { f.bar, f.action })) {
          c.DrawToBitmap(bmp, c.Bounds);
        }
        try { bmp.Save(path, ImageFormat.Png); } catch { return 1; }
        return 0;
      }
    }

    /// <summary>Pencere ekranın çalışma alanının ortasında açılıyorsa 0.</summary>
    public static int CenterCheck() {
      using (var f = new SetupForm("https://127.0.0.1/", false, false)) {
        f.Show();
        Rectangle area = Screen.FromControl(f).WorkingArea, b = f.Bounds;
        double dx = (b.Left + b.Width / 2.0) - (area.Left + area.Width / 2.0);
        double dy = (b.Top + b.Height / 2.0) - (area.Top + area.Height / 2.0);
        // Showing starts the check; Mono aborts the process if it exits while a fetch is running.
        try { f.fetch?.Wait(); } catch (AggregateException) { }
        return Math.Abs(dx) <= 1 && Math.Abs(dy) <= 1 ? 0 : 1;
      }
    }
  }
}
