using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mineza.Launcher
{
  public static class SelfUpdate
  {
    public static string NewPath(string exe)
    {
      // The download goes next to the executable, so the later move stays in one folder.
      return exe + ".new";
    }

    // Deletion fails on a running image; renaming it stays legal for Windows.
    public static string OldPath(string exe, int number = 0)
    {
      // Slot 0 is "X.exe.old"; slot 3 is "X.exe.3.old".
      return number == 0 ? exe + ".old" : string.Format("{0}.{1}.old", exe, number);
    }

    // `--updated` goes last, exactly once.
    public static IReadOnlyList<string> RestartArguments(IEnumerable<string> arguments)
    {
      // Earlier "--updated" flags are removed, so restarting again doesn't pile them up.
      return arguments.Where(argument => argument != LauncherOptions.UpdatedFlag).Concat(new[] { LauncherOptions.UpdatedFlag }).ToList();
    }

    // Moves the running copy to the first free old-name slot and the new one
    // into its place. Throws when every slot is still held.
    public static void Swap(string exe)
    {
      string next = NewPath(exe);
      if (!File.Exists(next)) { throw new FileNotFoundException("the new launcher wasn't downloaded", next); }
      // Ten slots, 0 to 9; a slot counts as free if it is absent or can be deleted now.
      string old = Enumerable.Range(0, 10).Select(n => OldPath(exe, n))
        .FirstOrDefault(path => !File.Exists(path) || FileOps.TryDelete(path))
        ?? throw new IOException("old launcher copies are still in use");
      File.Move(exe, old);
      try { File.Move(next, exe); }
      catch
      {
        // Puts the running copy back if the new one can't take its place, so the executable never
        // goes missing.
        File.Move(old, exe);
        throw;
      }
    }

    // Left-over copies, versioned or not; one still in use stays
    public static void DeleteOldCopies(string exe, Log log)
    {
      string folder = Path.GetDirectoryName(exe);
      string name = Path.GetFileName(exe);
      foreach (string stale in Directory.GetFiles(folder, name + "*.old"))
      {
        string rest = Path.GetFileName(stale).Substring(name.Length);
        // Only "X.old" and "X.N.old" with an integer N are removed; other names matching the
        // pattern stay.
        if (rest != ".old" && (!rest.EndsWith(".old", System.StringComparison.Ordinal)
          || !int.TryParse(rest.Substring(1, rest.Length - 5), out _)))
        {
          continue;
        }
        if (FileOps.TryDelete(stale)) { log.Info("deleted " + Path.GetFileName(stale)); }
      }
    }
  }
}
