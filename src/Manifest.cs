/*
 * Parses the two signed release documents and checks their claims before the launcher acts on
 * them. Each Parse reads the JSON, passes the whole object to ManifestSignature.Verify, and only
 * then reads fields. LatestRelease names a version, a build digest and a files-manifest name.
 * FilesManifest lists the release files with their sizes and digests, and ties the game executable
 * and a required guardian program to that list. ManifestPath rejects paths that could leave the
 * install folder or name something Windows treats specially, and Resolve maps a checked path to a
 * full path under a root.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Mineza.Launcher
{
  public sealed class LatestRelease
  {
    /// <summary>
    /// Allows names such as files-1.2.json: letters, digits, dot, underscore or hyphen only, so no
    /// slash can appear.
    /// </summary>
    const string ManifestNamePattern = @"^files-[A-Za-z0-9._-]+\.json$";
    const string Sha256Pattern = "^[0-9a-f]{64}$";

    static readonly Regex ManifestName = new Regex(ManifestNamePattern, RegexOptions.CultureInvariant);
    static readonly Regex Sha256Hex = new Regex(Sha256Pattern, RegexOptions.CultureInvariant);

    public string Version { get; private set; }
    public string BuildId { get; private set; }
    public string Manifest { get; private set; }

    public static LatestRelease Parse(string json)
    {
      var obj = Json.ReadObject(json);
      ManifestSignature.Verify(obj);
      return ParseAuthenticated(obj);
    }

    static LatestRelease ParseAuthenticated(Dictionary<string, object> obj)
    {
      // The document must declare format 2 and product mineza; anything else is rejected before
      // other fields are read.
      if (Json.Long(obj, "format") != 2
        || Json.String(obj, "product") != "mineza")
      {
        throw new FormatException("latest.json is not a Mineza signed release manifest");
      }
      var release = new LatestRelease
      {
        Version = ManifestVersion.Check(Json.String(obj, "version")),
        BuildId = Json.String(obj, "build_id"),
        Manifest = Json.String(obj, "manifest")
      };
      // A digest must be exactly 64 lowercase hex characters; uppercase hex is rejected.
      if (!Sha256Hex.IsMatch(release.BuildId)) { throw new FormatException("\"build_id\" is not a lowercase SHA-256 digest"); }
      if (!ManifestName.IsMatch(release.Manifest)) { throw new FormatException("\"manifest\" is not a manifest file name: " + release.Manifest); }
      return release;
    }
  }

  public sealed class ManifestFile
  {
    public ManifestFile(string path, long size, string sha256, long gzSize, string gzSha256, bool keep)
    {
      Path = path;
      Size = size;
      Sha256 = sha256;
      GzSize = gzSize;
      GzSha256 = gzSha256;
      Keep = keep;
    }

    public string Path { get; }
    public long Size { get; }
    public string Sha256 { get; }
    public long GzSize { get; }
    public string GzSha256 { get; }
    public bool Keep { get; }
  }

  public sealed class FilesManifest
  {
    const string Sha256Pattern = "^[0-9a-f]{64}$";

    static readonly Regex Sha256Hex = new Regex(Sha256Pattern, RegexOptions.CultureInvariant);

    FilesManifest(
      string version,
      string buildId,
      IReadOnlyList<ManifestFile> files,
      string bbssApiOrigin,
      ManifestFile guardian)
    {
      Version = version;
      BuildId = buildId;
      Files = files;
      BbssApiOrigin = bbssApiOrigin;
      Guardian = guardian;
    }

    public string Version { get; }
    public string BuildId { get; }
    public IReadOnlyList<ManifestFile> Files { get; }
    public string BbssApiOrigin { get; }
    public ManifestFile Guardian { get; }

    public static FilesManifest Parse(string json)
    {
      var obj = Json.ReadObject(json);
      ManifestSignature.Verify(obj);
      return ParseAuthenticated(obj);
    }

    static FilesManifest ParseAuthenticated(Dictionary<string, object> obj)
    {
      if (Json.Long(obj, "format") != 2
        || Json.String(obj, "product") != "mineza")
      {
        throw new FormatException("the files manifest is not a Mineza format-2 release");
      }
      string version = ManifestVersion.Check(Json.String(obj, "version"));
      string buildId = Json.String(obj, "build_id");
      if (!Sha256Hex.IsMatch(buildId)) { throw new FormatException("\"build_id\" is not a lowercase SHA-256 digest"); }

      var files = ReadFiles(obj, requireGzipHash: true);
      // Looks up a file by path, ignoring case. ReadFiles rejects paths that differ only in case,
      // so at most one entry can match.
      ManifestFile File(string path)
      {
        return files.Find(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
      }

      var game = File("Game/Mineza.exe");
      // build_id must equal the content digest of Game/Mineza.exe, and that entry may not be
      // marked keep.
      if (game == null || game.Sha256 != buildId || game.Keep)
      {
        throw new FormatException("the signed build_id does not identify the immutable game executable");
      }
      if (File("Mineza Launcher.exe") == null)
      {
        throw new FormatException("the signed release does not contain the Mineza launcher");
      }

      // The bbss block must have required set to true and exactly these profile, mode and origin
      // strings; any other value rejects the whole manifest.
      var bbss = Json.Object(obj, "bbss");
      if (!Json.Boolean(bbss, "required")
        || Json.String(bbss, "profile") != "driverless-v1"
        || Json.String(bbss, "mode") != "legacy_launcher_authenticated")
      {
        throw new FormatException("the signed release does not require the approved BBSS profile");
      }
      string bbssApiOrigin = Json.String(bbss, "api_origin");
      if (bbssApiOrigin != "https://api.bbss.cloud")
      {
        throw new FormatException("the signed release names an unapproved BBSS API origin");
      }
      var guardianIdentity = Json.Object(bbss, "guardian");
      string guardianPath = ManifestPath.Check(Json.String(guardianIdentity, "path"));
      long guardianSize = Json.Long(guardianIdentity, "size");
      string guardianSha256 = Json.String(guardianIdentity, "sha256");
      // The lookup ignores case, but the file entry itself must be spelled exactly
      // BlackbeardGuardian.exe. That entry may not be marked keep, and the identity's size and
      // digest must equal the entry's own.
      var guardian = File(guardianPath);
      if (guardian == null || guardian.Path != "BlackbeardGuardian.exe" || guardian.Keep
        || guardianSize < 0 || guardian.Size != guardianSize
        || guardian.Sha256 != guardianSha256 || !Sha256Hex.IsMatch(guardianSha256))
      {
        throw new FormatException("the signed BBSS Guardian identity does not match the release files");
      }
      return new FilesManifest(version, buildId, files, bbssApiOrigin, guardian);
    }

    static List<ManifestFile> ReadFiles(Dictionary<string, object> obj, bool requireGzipHash)
    {
      // Keep entries are checked paths compared ignoring case. A keep path only marks a matching
      // file entry and need not appear in files.
      var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (object entry in Json.OptionalArray(obj, "keep"))
      {
        keep.Add(ManifestPath.Check(entry as string ?? throw new FormatException("a \"keep\" entry is not a path")));
      }

      var result = new List<ManifestFile>();
      var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (object entry in Json.Array(obj, "files"))
      {
        var item = entry as Dictionary<string, object> ?? throw new FormatException("a file entry is not an object");
        string path = ManifestPath.Check(Json.String(item, "path"));
        // Duplicates are found ignoring case, so Game/a.dll and game/A.DLL count as the same path.
        if (!seenPaths.Add(path)) { throw new FormatException(path + " is listed twice"); }
        long size = Json.Long(item, "size");
        string sha256 = Json.String(item, "sha256");
        // Without gzSize, the compressed size is taken to equal the plain size.
        long gzSize = Json.OptionalLong(item, "gzSize") ?? size;
        // The only caller passes true, so every entry must carry gzSha256.
        string gzSha256 = requireGzipHash
          ? Json.String(item, "gzSha256")
          : Json.OptionalString(item, "gzSha256") ?? new string('0', 64);
        if (size < 0 || gzSize < 0) { throw new FormatException(path + " has a negative size"); }
        if (!Sha256Hex.IsMatch(sha256)) { throw new FormatException(path + " has no valid lowercase sha256"); }
        if (!Sha256Hex.IsMatch(gzSha256)) { throw new FormatException(path + " has no valid lowercase compressed sha256"); }
        result.Add(new ManifestFile(path, size, sha256, gzSize, gzSha256, keep.Contains(path)));
      }
      return result;
    }
  }

  public static class ManifestVersion
  {
    /// <summary>
    /// A valid version is 1 to 64 characters of letters, digits, dot, underscore, plus or hyphen.
    /// Null counts as invalid rather than throwing.
    /// </summary>
    public static bool IsValid(string version)
    {
      return version != null && Valid.IsMatch(version);
    }

    public static string Check(string version)
    {
      if (!IsValid(version)) { throw new FormatException("\"" + version + "\" is not a version"); }
      return version;
    }

    static readonly Regex Valid = new Regex("^[A-Za-z0-9._+-]{1,64}$");
  }

  public static class ManifestPath
  {
    static readonly char[] Invalid = System.IO.Path.GetInvalidFileNameChars();
    static readonly Regex DeviceName = new Regex("^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\..*)?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns null for an acceptable path, otherwise a short reason. Paths use forward slashes and
    /// are checked segment by segment: a/../b fails as relative, /a and a//b as empty, Game/con.txt
    /// as a device name, and C:/x because colon is a forbidden file-name character.
    /// </summary>
    public static string Problem(string path)
    {
      if (string.IsNullOrEmpty(path)) { return "empty"; }
      if (path.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
      {
        return "the .part suffix is for downloads in progress";
      }
      foreach (string part in path.Split('/'))
      {
        if (part.Length == 0) { return "a root, or an empty segment"; }
        if (part == "." || part == "..") { return "a relative segment"; }
        if (part.IndexOfAny(Invalid) >= 0) { return "a drive, backslash, colon or other character Windows forbids"; }
        if (part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal))
        {
          return "a segment ending in a dot or space";
        }
        if (DeviceName.IsMatch(part)) { return "a device name"; }
      }
      return null;
    }

    public static string Check(string path)
    {
      string problem = Problem(path);
      if (problem != null) { throw new FormatException("unsafe path \"" + path + "\": " + problem); }
      return path;
    }

    public static string Resolve(string root, string path)
    {
      // The root gets exactly one trailing separator, so the prefix test cannot accept a sibling
      // folder such as C:\Games2 for the root C:\Games.
      string folder = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
      string full = System.IO.Path.GetFullPath(folder + Check(path).Replace('/', System.IO.Path.DirectorySeparatorChar));
      // After normalisation, this prefix test, which ignores case, rejects any result that lies
      // outside the root.
      if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
      {
        throw new FormatException("unsafe path \"" + path + "\": outside the install folder");
      }
      return full;
    }
  }
}
