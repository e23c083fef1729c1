// Stand-in for the product's installer (Point-PDF-Kurulum-X.Y.Z.exe), a Windows setup program that
// isn't here. It copies no program: it creates the /DIR="…" folder (else a default one), writes the
// uninstall entry that the updater reads under the current user, with the version taken from its
// own file name, and exits 0.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

static class Kurulum {
  static int Main(string[] args) {
    string dir = args.Where(a => a.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase))
        .Select(a => a.Substring(5).Trim('"')).FirstOrDefault()
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Point PDF");
    Directory.CreateDirectory(dir);
    string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
    using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Point PDF")) {
      key.SetValue("DisplayName", "Point PDF");
      key.SetValue("DisplayVersion", name.Substring(name.LastIndexOf('-') + 1));
      key.SetValue("InstallLocation", dir);
    }
    return 0;
  }
}
