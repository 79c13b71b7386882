/*
 * Upgrades an installed program in place from a staged candidate folder beside the executable.
 * Main checks the install directory and its uninstall registry entry, asks
 * UninstallSupport.StopForUpdate to release the application, then runs Apply. Apply hash-checks
 * the payload, picks obsolete runtime files that still match a listed digest, copies new files
 * into a per-run transaction folder, and writes a JSON journal before swapping any installed file.
 * Each swap is recorded in order, so a failure undoes them in reverse. Main turns the outcome into
 * a numeric code written to upgrade-result.txt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

static class UpgradeSupport {
  /// <summary>
  /// Uninstall registry entry whose values must describe the same installation directory before
  /// anything is touched.
  /// </summary>
  const string AppKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DictationSpeechTsfTrial";

  [STAThread]
  static int Main() {
    var staging = AppDomain.CurrentDomain.BaseDirectory;
    try {
      // OpenExisting does not create the mutex; if none with this name exists it throws, and the
      // run ends with code 12 and that exception's type name.
      using (var owner = Mutex.OpenExisting(@"Global\DictationUninstall")) {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var installed = Path.Combine(programFiles, "Dictation Speech Trial");
        VerifyInstallation(installed);
        var application = Path.Combine(installed, "GigaAM-Dictation.exe");
        // Code 10 is returned before any file has been changed.
        if (!UninstallSupport.StopForUpdate(application)) return Result(staging, 10, "application_busy");
        Apply(installed, Path.Combine(staging, "candidate"), Path.Combine(staging, "upgrade-files.tsv"), Path.Combine(programFiles, "Dalrimex Update Backups"), null, Path.Combine(staging, "obsolete-native.tsv"));
        // Reaching here means every change was applied and verified. An AggregateException from
        // Apply means rollback itself failed and maps to 13; other exceptions map to 12 with their
        // type name, e.g. "12\tIOException".
        return Result(staging, 0, "updated");
      }
    } catch (AggregateException) { return Result(staging, 13, "rollback_incomplete"); }
    catch (Exception error) { return Result(staging, 12, error.GetType().Name); }
  }

  /// <summary>
  /// Writes "code&lt;TAB&gt;reason", e.g. "0\tupdated", into the staging folder and returns the
  /// code unchanged; if writing fails, a fixed message goes to standard error and the exit code is
  /// still returned.
  /// </summary>
  static int Result(string staging, int code, string reason) {
    try { File.WriteAllText(Path.Combine(staging, "upgrade-result.txt"), code + "\t" + reason, Encoding.UTF8); }
    catch (Exception) { Console.Error.WriteLine("upgrade_result_unavailable"); }
    return code;
  }

  /// <summary>
  /// Accepts the directory only if it is plain, the 64-bit registry entry exists, InstallLocation
  /// resolves to the same full path, UninstallString is exactly the quoted Uninstall.exe path
  /// inside it, and RemovalPrepared is absent or 0.
  /// </summary>
  static void VerifyInstallation(string installed) {
    VerifyPlain(installed, true);
    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
    using (var key = root.OpenSubKey(AppKey)) {
      if (key == null || !string.Equals(Path.GetFullPath(Convert.ToString(key.GetValue("InstallLocation"))), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase) ||
        !string.Equals(Convert.ToString(key.GetValue("UninstallString")), "\"" + Path.Combine(installed, "Uninstall.exe") + "\"", StringComparison.OrdinalIgnoreCase) ||
        Convert.ToInt32(key.GetValue("RemovalPrepared", 0), CultureInfo.InvariantCulture) != 0) throw new IOException("Unrecognized installation");
    }
    foreach (var file in new[] { "GigaAM-Dictation.exe", "Uninstall.exe", "TsfDictation.dll" }) VerifyPlain(Path.Combine(installed, file), false);
  }

  /// <summary>
  /// Returns 64 uppercase hex digits without dashes, the form manifest digests are uppercased to
  /// before comparison.
  /// </summary>
  internal static string Hash(string path) {
    using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
    using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
  }

  /// <summary>
  /// Throws unless the path is not a reparse point, its directory flag matches the expected kind,
  /// and no ancestor up to the drive root is a reparse point; a missing path makes GetAttributes
  /// throw.
  /// </summary>
  static void VerifyPlain(string path, bool directory) {
    var attributes = File.GetAttributes(path);
    if ((attributes & FileAttributes.ReparsePoint) != 0 || ((attributes & FileAttributes.Directory) != 0) != directory) throw new IOException("Path is not a regular file or directory");
    var parent = directory ? new DirectoryInfo(path).Parent : new FileInfo(path).Directory;
    while (parent != null) { if ((parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Path contains a reparse point"); parent = parent.Parent; }
  }

  /// <summary>
  /// Resolves a manifest-relative path under root, accepting either slash. A segment is rejected if
  /// empty, "." or "..", ending in a space or dot, holding an invalid filename character, or a
  /// device name by its part before the first dot: "nul.txt" and "COM3.log" fail, "COM0" passes.
  /// </summary>
  static string Child(string root, string relative) {
    var parts = relative.Replace('/', '\\').Split('\\');
    foreach (var part in parts) {
      var stem = part.Split('.')[0].ToUpperInvariant();
      if (part.Length == 0 || part == "." || part == ".." || part.TrimEnd(' ', '.') != part || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
        new[] { "CON", "PRN", "AUX", "NUL" }.Contains(stem) || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] >= '1' && stem[3] <= '9')) throw new IOException("Invalid relative path");
    }
    var candidate = Path.GetFullPath(Path.Combine(root, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));
    // The trailing separator stops a root like C:\App from accepting C:\App2\x.
    if (!candidate.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Path escapes root");
    // Walks from the result up to the drive root; components that do not exist yet are skipped,
    // while any existing reparse point aborts.
    for (var item = candidate; item != null; item = Path.GetDirectoryName(item))
      try { var attributes = File.GetAttributes(item); if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point"); }
      catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {}
    return candidate;
  }

  /// <summary>
  /// One planned change, serialized into the journal. Size and SHA256 describe the file being
  /// replaced or moved aside, NewSize and NewSHA256 the incoming one; Relative and Prepared are not
  /// data members and stay out of the JSON.
  /// </summary>
  [DataContract]
  internal sealed class Change {
    [DataMember] public string Source;
    [DataMember] public string Destination;
    [DataMember] public long Size;
    [DataMember] public string SHA256;
    [DataMember] public string NewSHA256;
    [DataMember] public long NewSize;
    /// <summary>
    /// False for a new file, so rollback moves it into "failed" instead of restoring a previous
    /// copy.
    /// </summary>
    [DataMember] public bool WasPresent;
    [DataMember] public bool RemoveOnly;
    internal string Relative, Prepared;
  }

  sealed class Payload { internal string Relative, SHA256; internal long Size; }

  /// <summary>
  /// Each line needs exactly three tab-separated fields: a 64-digit hex digest, an unsigned decimal
  /// size with no sign or spaces, and a relative path. Duplicate paths compared case-insensitively,
  /// a 10001st line, and blank lines are rejected.
  /// </summary>
  static List<Payload> ReadPayload(string staging, string manifest) {
    VerifyPlain(staging, true); VerifyPlain(manifest, false);
    var payload = new List<Payload>();
    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var line in File.ReadAllLines(manifest, Encoding.UTF8)) {
      var fields = line.Split('\t');
      var relative = fields.Length == 3 ? fields[2].Replace('/', '\\') : "";
      if (fields.Length != 3 || fields[0].Length != 64 || !fields[0].All(Uri.IsHexDigit) || !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var size) || !names.Add(relative) || payload.Count >= 10000) throw new IOException("Invalid payload manifest");
      payload.Add(new Payload { Relative = relative, SHA256 = fields[0].ToUpperInvariant(), Size = size });
    }
    // Uninstall.exe must not be listed; its entry is built from the staged file's own hash and
    // size.
    if (!names.Add("Uninstall.exe")) throw new IOException("Unexpected uninstaller entry");
    var uninstaller = Child(staging, "Uninstall.exe");
    VerifyPlain(uninstaller, false);
    payload.Add(new Payload { Relative = "Uninstall.exe", SHA256 = Hash(uninstaller), Size = new FileInfo(uninstaller).Length });
    // Every entry, including the uninstaller, is resolved through Child and must match its size
    // and hash on disk before anything is written.
    foreach (var file in payload) {
      var source = Child(staging, file.Relative); VerifyPlain(source, false);
      if (new FileInfo(source).Length != file.Size || Hash(source) != file.SHA256) throw new IOException("Candidate checksum mismatch");
    }
    return payload;
  }

  static void EnsureDirectory(string path) {
    var full = Path.GetFullPath(path).TrimEnd('\\');
    Child(Path.GetDirectoryName(full), Path.GetFileName(full)); Directory.CreateDirectory(full); VerifyPlain(full, true);
  }

  /// <summary>
  /// Returns an empty list without a manifest. Otherwise each path must be a .dll or .pyd under
  /// _internal or one fixed archive path under sources, must not name TsfDictation.dll in any
  /// folder, and must not be in the current payload.
  /// </summary>
  static List<Change> ReadObsolete(string installed, string manifest, List<Payload> current) {
    var result = new List<Change>();
    if (manifest == null) return result;
    VerifyPlain(manifest, false);
    var active = new HashSet<string>(current.Select(p => p.Relative), StringComparer.OrdinalIgnoreCase);
    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var relatives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var line in File.ReadAllLines(manifest, Encoding.UTF8)) {
      var fields = line.Split('\t');
      var relative = fields.Length == 3 ? fields[2].Replace('/', '\\') : "";
      var isSource = string.Equals(relative, @"sources\mingw-w64-gcc-16.2.0-7.src.tar.zst", StringComparison.OrdinalIgnoreCase);
      var isRuntime = relative.StartsWith(@"_internal\", StringComparison.OrdinalIgnoreCase) && (relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || relative.EndsWith(".pyd", StringComparison.OrdinalIgnoreCase));
      // Duplicates are keyed on path plus digest, so one path may carry several digests; the first
      // matching one on disk wins through the names set.
      if (fields.Length != 3 || fields[0].Length != 64 || !fields[0].All(Uri.IsHexDigit) || !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var size) || (!isRuntime && !isSource) ||
        string.Equals(Path.GetFileName(relative), "TsfDictation.dll", StringComparison.OrdinalIgnoreCase) || active.Contains(relative) || !relatives.Add(relative + "\t" + fields[0]) || relatives.Count > 10000) throw new IOException("Invalid obsolete runtime manifest");
      var target = Child(installed, relative);
      if (Directory.Exists(target)) throw new IOException("Obsolete runtime target is a directory");
      // Missing files and files matching no listed size and digest are left in place.
      if (!File.Exists(target)) continue;
      VerifyPlain(target, false);
      var digest = fields[0].ToUpperInvariant();
      if (new FileInfo(target).Length != size || Hash(target) != digest || names.Contains(relative)) continue;
      // Opening with FileShare.None throws if another process holds the file, stopping the upgrade
      // before any change.
      using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
      names.Add(relative);
      result.Add(new Change { Relative = relative, Source = target, WasPresent = true, Size = size, SHA256 = digest, RemoveOnly = true });
    }
    return result;
  }

  /// <summary>
  /// The beforeWrite hook, when given, receives each relative path just before that file is
  /// touched.
  /// </summary>
  internal static void Apply(string installed, string staging, string manifest, string backupRoot, Action<string> beforeWrite, string obsoleteManifest = null) {
    VerifyPlain(installed, true);
    var payload = ReadPayload(staging, manifest);
    // TsfDictation.dll is never replaced here; its hash is taken now and compared after all
    // writes, so any change to it triggers rollback.
    var tsf = Child(installed, "TsfDictation.dll"); VerifyPlain(tsf, false); var tsfSha = Hash(tsf);
    var changes = ReadObsolete(installed, obsoleteManifest, payload);
    foreach (var file in payload) {
      var target = Child(installed, file.Relative); var exists = File.Exists(target);
      if (Directory.Exists(target)) throw new IOException("File target is a directory");
      if (exists) VerifyPlain(target, false);
      if (string.Equals(file.Relative, "TsfDictation.dll", StringComparison.OrdinalIgnoreCase)) continue;
      var sha = exists ? Hash(target) : null;
      if (exists && sha == file.SHA256) continue;
      if (exists) using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
      // Obsolete removals precede payload changes in this list, and list order drives both
      // applying and reverse rollback.
      changes.Add(new Change { Relative = file.Relative, Source = target, WasPresent = exists, Size = exists ? new FileInfo(target).Length : 0, SHA256 = sha, NewSHA256 = file.SHA256, NewSize = file.Size });
    }
    // The backup root must lie outside the installation and share its drive root. Each run gets
    // "To Delete\<guid>" under it, holding "previous" backups, "new" staged copies and, on
    // rollback, "failed" files.
    var backups = Path.GetFullPath(backupRoot).TrimEnd('\\'); var full = Path.GetFullPath(installed).TrimEnd('\\');
    if (backups.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase) || string.Equals(backups, full, StringComparison.OrdinalIgnoreCase) ||
      !string.Equals(Path.GetPathRoot(backups), Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe backup location");
    Child(Path.GetDirectoryName(backups), Path.GetFileName(backups)); EnsureDirectory(backups);
    var label = Guid.NewGuid().ToString("N"); var transaction = Path.Combine(backups, "To Delete", label);
    var manifests = Path.Combine(backups, "Manifests");
    EnsureDirectory(transaction); EnsureDirectory(manifests);
    foreach (var file in changes) {
      file.Destination = Child(Path.Combine(transaction, "previous"), file.Relative); EnsureDirectory(Path.GetDirectoryName(file.Destination));
      // Staged copies are rehashed so a candidate changed since ReadPayload is caught before any
      // installed file is touched.
      if (!file.RemoveOnly) { file.Prepared = Child(Path.Combine(transaction, "new"), file.Relative); EnsureDirectory(Path.GetDirectoryName(file.Prepared)); File.Copy(Child(staging, file.Relative), file.Prepared); if (Hash(file.Prepared) != file.NewSHA256) throw new IOException("Staged checksum mismatch"); }
    }
    byte[] journalBytes;
    using (var stream = new MemoryStream()) { new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(List<Change>)).WriteObject(stream, changes); journalBytes = stream.ToArray(); }
    File.WriteAllBytes(Path.Combine(transaction, "manifest.json"), journalBytes);
    // The same journal goes into the transaction folder and into Manifests under the run's GUID.
    File.WriteAllBytes(Path.Combine(manifests, label + ".json"), journalBytes);
    var applied = new List<Change>();
    try {
      foreach (var file in changes) {
        Child(installed, file.Relative);
        if (beforeWrite != null) beforeWrite(file.Relative);
        EnsureDirectory(Path.GetDirectoryName(file.Source));
        if (file.RemoveOnly) {
          if (Hash(file.Source) != file.SHA256) throw new IOException("Obsolete runtime changed");
          // Recorded as applied before the checksum check, so a mismatch still moves the file
          // back.
          File.Move(file.Source, file.Destination); applied.Add(file);
          if (new FileInfo(file.Destination).Length != file.Size || Hash(file.Destination) != file.SHA256) throw new IOException("Quarantined runtime checksum mismatch");
        } else {
          // The installed file is rehashed so one changed since planning is not overwritten;
          // File.Replace puts the staged copy in place and moves the old file to Destination.
          if (file.WasPresent) { if (Hash(file.Source) != file.SHA256) throw new IOException("Installed file changed"); File.Replace(file.Prepared, file.Source, file.Destination); }
          else File.Move(file.Prepared, file.Source);
          applied.Add(file);
          if (Hash(file.Source) != file.NewSHA256) throw new IOException("Installed checksum mismatch");
        }
      }
      if (Hash(tsf) != tsfSha) throw new IOException("TSF changed externally");
    } catch (Exception error) {
      var failures = new List<Exception>();
      // Undoes changes newest first: moved-aside runtimes go back, replaced files are restored
      // with the new file pushed into "failed", and added files move into "failed". Errors are
      // collected so remaining steps still run.
      for (var index = applied.Count - 1; index >= 0; index--) {
        var file = applied[index];
        try {
          var unexpected = Child(Path.Combine(transaction, "failed"), file.Relative); EnsureDirectory(Path.GetDirectoryName(unexpected));
          Child(installed, file.Relative);
          if (file.RemoveOnly) File.Move(file.Destination, file.Source);
          else if (file.WasPresent) File.Replace(file.Destination, file.Source, unexpected); else File.Move(file.Source, unexpected);
        } catch (Exception rollbackError) { failures.Add(rollbackError); }
      }
      // The original error leads the AggregateException; with no undo failures it is rethrown
      // unchanged.
      if (failures.Count > 0) { failures.Insert(0, error); throw new AggregateException(failures); }
      throw;
    }
  }
}
