/*
 * Builds a Windows process start request whose single argument string is rebuilt from a list,
 * quoting each item so the child's standard command-line parser recovers the same items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Mineza.Launcher
{
  public static class CommandLine
  {
    public static ProcessStartInfo StartInfo(string exe, IEnumerable<string> arguments)
    {
      return new ProcessStartInfo(exe, Join(arguments))
      {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(exe)
      };
    }

    public static string Join(IEnumerable<string> arguments)
    {
      return string.Join(" ", arguments.Select(Quote));
    }

    /// <summary>
    /// Items that are non-empty and hold no space, tab, newline, vertical tab or quote pass
    /// unchanged. Any other item is wrapped in quotes, each quote is escaped, and backslashes are
    /// doubled only where they precede a quote or the closing quote. So a"b becomes "a\"b", x y\
    /// becomes "x y\\", and an empty item becomes "".
    /// </summary>
    public static string Quote(string argument)
    {
      if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) { return argument; }
      var builder = new StringBuilder("\"");
      // Each pass counts one run of backslashes and then handles the single character after it, or
      // the end of the text.
      for (int i = 0; ; i++)
      {
        int slashes = 0;
        while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
        if (i == argument.Length) { builder.Append('\\', slashes * 2); break; }
        if (argument[i] == '"') { builder.Append('\\', slashes * 2 + 1).Append('"'); }
        else { builder.Append('\\', slashes).Append(argument[i]); }
      }
      return builder.Append('"').ToString();
    }
  }
}
