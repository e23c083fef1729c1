using System.IO;
using System.Linq;

namespace SyveRel {
  // ---- Kurulum klasörü -------------------------------------------------------
  static class InstallFolder {
    static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

    /// <summary>
    /// Kurulum klasörünü /DIR="…" için tam yola çevirir. Boş, tırnaklı, geçersiz
    /// karakterli, göreli ya da yalnız kök olan yolda null döner.
    /// </summary>
    public static string Normalize(string path) {
      if (string.IsNullOrWhiteSpace(path) || path.Contains('"') ||
          path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(path)) {
        return null;
      }
      // A separator right before the closing quote of /DIR="…" would escape that quote, so
      // trailing separators are dropped; a bare root has nothing left and is refused.
      string full = Path.GetFullPath(path);
      string folder = full.TrimEnd(Separators);
      return folder == Path.GetPathRoot(full).TrimEnd(Separators) ? null : folder;
    }
  }
}
