/*
 * Wine gives a test class its own Wine prefix inside a unique temporary folder. The constructor
 * registers the uninstall entry, and Stage rebuilds the install and a staging folder under
 * drive_c. Run and Start launch wine inside this prefix, and Dispose stops the prefix's wineserver
 * and deletes the folder. Stage hands back Windows paths such as C:\name, and Result maps them
 * back to Linux paths.
 */
using System.Diagnostics;
using System.Security.Cryptography;

/// <summary>
/// One Wine prefix for a test class: lays out the installed copy, its uninstall entry and a staging
/// folder holding the published UpgradeSupport.exe, and runs programs under wine with a time limit.
/// </summary>
public sealed class Wine : IDisposable {
  /// <summary>
  /// The GUID keeps prefixes of different fixtures apart. Dispose deletes the parent folder named
  /// after it.
  /// </summary>
  public readonly string Prefix = Path.Combine(Path.GetTempPath(), "upgrade-" + Guid.NewGuid().ToString("N"), "wine");
  public string C => Path.Combine(Prefix, "drive_c");
  public string Installed => Path.Combine(C, "Program Files", "Dictation Speech Trial");

  /// <summary>
  /// Walks up from the test binaries until it finds a folder holding README.md, and treats that
  /// folder as the repository root.
  /// </summary>
  public static string Root { get { var dir = AppContext.BaseDirectory; while (!File.Exists(Path.Combine(dir, "README.md"))) dir = Path.GetDirectoryName(dir)!; return dir; } }

  public Wine() {
    const string key = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\DictationSpeechTsfTrial";
    // The first wine call also creates the prefix. The /f option overwrites the value without
    // prompting, and Run's exit code is ignored.
    Run(60, "reg", "add", key, "/v", "InstallLocation", "/d", @"C:\Program Files\Dictation Speech Trial", "/f");
    Run(60, "reg", "add", key, "/v", "UninstallString", "/d", "\"C:\\Program Files\\Dictation Speech Trial\\Uninstall.exe\"", "/f");
  }

  /// <summary>A fresh install and staging folder; returns the staging folder's Windows name.</summary>
  public string Stage(string name, Dictionary<string, string> installed, Dictionary<string, string> candidate, string manifest = null, string obsolete = "") {
    // Clears files left by an earlier test in the same prefix.
    if (Directory.Exists(Installed)) Directory.Delete(Installed, true);
    foreach (var file in installed) Write(Path.Combine(Installed, file.Key), file.Value);
    var staging = Path.Combine(C, name);
    Directory.CreateDirectory(staging);
    var programs = Path.Combine(Root, "out", "win-x64");
    // Copies every published win-x64 program into the staging folder, keeping its relative path.
    foreach (var file in Directory.GetFiles(programs, "*", SearchOption.AllDirectories))
      File.Copy(file, Path.Combine(staging, Path.GetRelativePath(programs, file)), true);
    foreach (var file in candidate) Write(Path.Combine(staging, "candidate", file.Key), file.Value);
    // The default manifest covers every candidate file except Uninstall.exe. For example, lib.dll
    // holding "new" becomes its hash, a tab, 3, a tab, lib.dll.
    manifest ??= string.Concat(candidate.Where(f => f.Key != "Uninstall.exe").Select(f => Sha(f.Value) + "\t" + f.Value.Length + "\t" + f.Key + "\n"));
    File.WriteAllText(Path.Combine(staging, "upgrade-files.tsv"), manifest);
    File.WriteAllText(Path.Combine(staging, "obsolete-native.tsv"), obsolete);
    // Wine maps C:\name to drive_c/name under this prefix.
    return @"C:\" + name;
  }

  /// <summary>
  /// Uppercase hexadecimal SHA-256 of the UTF-8 bytes.
  /// </summary>
  public static string Sha(string text) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
  /// <summary>
  /// Turns backslashes into slashes so Windows-style keys become real Linux subfolders, which are
  /// created first.
  /// </summary>
  public static void Write(string path, string text) { path = path.Replace('\\', '/'); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }
  public string Read(string relative) => File.ReadAllText(Path.Combine(Installed, relative.Replace('\\', '/')));
  public string Backups => Path.Combine(C, "Program Files", "Dalrimex Update Backups");
  /// <summary>
  /// Substring(3) strips the leading "C:\" of the name Stage returned, and TrimStart drops a
  /// byte-order mark.
  /// </summary>
  public string Result(string staging) => File.ReadAllText(Path.Combine(C, staging.Substring(3), "upgrade-result.txt")).TrimStart('\uFEFF');

  /// <summary>Runs wine with the arguments; returns its exit code, or -1 when the time ran out.</summary>
  public int Run(int seconds, params string[] args) {
    using var process = Start(args);
    if (process.WaitForExit(seconds * 1000)) return process.ExitCode;
    // On timeout the whole process tree is killed, and -1 is returned.
    process.Kill(true); return -1;
  }

  /// <summary>Starts wine with the arguments in this prefix and returns at once.</summary>
  public Process Start(params string[] args) {
    // Standard input is closed at once, and output is drained through empty handlers so a full
    // pipe cannot stall the program.
    var info = new ProcessStartInfo("wine") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var arg in args) info.ArgumentList.Add(arg);
    info.Environment["WINEPREFIX"] = Prefix; info.Environment["WINEDEBUG"] = "-all";
    Directory.CreateDirectory(Prefix);
    var process = Process.Start(info)!;
    process.StandardInput.Close();
    process.OutputDataReceived += (_, _) => { }; process.ErrorDataReceived += (_, _) => { };
    process.BeginOutputReadLine(); process.BeginErrorReadLine();
    return process;
  }

  public void Dispose() {
    // Running wineserver -k ends everything still running in this prefix before its folder is
    // deleted. An IOException during the delete is ignored.
    var info = new ProcessStartInfo("wineserver", "-k"); info.Environment["WINEPREFIX"] = Prefix;
    using (var process = Process.Start(info)) process!.WaitForExit(30000);
    try { Directory.Delete(Path.GetDirectoryName(Prefix)!, true); } catch (IOException) { }
  }
}
