using Xunit;

/// <summary>
/// Drives the real UpgradeSupport.exe under wine through Main, as the uninstaller starts it.
/// </summary>
public sealed class UpgradeSupportTests : IClassFixture<Wine> {
  /// <summary>
  /// xUnit creates one Wine fixture for the whole class, so every test here shares the same prefix
  /// and its registry entry.
  /// </summary>
  readonly Wine wine;
  public UpgradeSupportTests(Wine wine) { this.wine = wine; }

  /// <summary>
  /// The three base files are always present, and the extra arguments are read as name, content
  /// pairs. For example, Install("lib.dll", "old") adds lib.dll holding "old", and a repeated name
  /// overwrites the earlier one.
  /// </summary>
  static Dictionary<string, string> Install(params string[] more) {
    var files = new Dictionary<string, string> { ["GigaAM-Dictation.exe"] = "app", ["Uninstall.exe"] = "uninstaller", ["TsfDictation.dll"] = "tsf" };
    for (var i = 0; i < more.Length; i += 2) files[more[i]] = more[i + 1];
    return files;
  }

  /// <summary>Starts UpgradeSupport.exe through the launcher stand-in, which holds the mutex.</summary>
  int Launch(string staging) => wine.Run(120, staging + @"\UninstallLauncher.exe", staging);

  /// <summary>
  /// One manifest line in the format Stage builds by default: the SHA-256 hex of the text, its
  /// length, and the relative path, separated by tabs. For example, Line("new", "lib.dll") gives
  /// the hash of "new", then 3, then lib.dll.
  /// </summary>
  static string Line(string text, string relative) => Wine.Sha(text) + "\t" + text.Length + "\t" + relative + "\n";

  [Fact]
  public void UpgradeReplacesFilesAndKeepsAJournal() {
    // The default manifest lists lib.dll and sub\added.dll but leaves out Uninstall.exe, yet the
    // test expects all three installed files to be replaced.
    var staging = wine.Stage("upgrade", Install("lib.dll", "old"), new() { ["lib.dll"] = "new", [@"sub\added.dll"] = "added", ["Uninstall.exe"] = "uninstaller 2" });
    Assert.Equal(0, Launch(staging));
    Assert.Equal("0\tupdated", wine.Result(staging));
    Assert.Equal(("new", "added", "uninstaller 2"), (wine.Read("lib.dll"), wine.Read(@"sub\added.dll"), wine.Read("Uninstall.exe")));
    // The journal's file name also names the run folder under To Delete, which must hold an
    // identical manifest.json and the replaced lib.dll under previous.
    var journal = Assert.Single(Directory.GetFiles(Path.Combine(wine.Backups, "Manifests"), "*.json"));
    var run = Path.Combine(wine.Backups, "To Delete", Path.GetFileNameWithoutExtension(journal));
    Assert.Equal(File.ReadAllText(journal), File.ReadAllText(Path.Combine(run, "manifest.json")));
    Assert.Contains(Wine.Sha("new"), File.ReadAllText(journal));
    Assert.Equal("old", File.ReadAllText(Path.Combine(run, "previous", "lib.dll")));
  }

  [Fact]
  public void BadPayloadManifestsAreRefusedBeforeAnyChange() {
    var candidate = new Dictionary<string, string> { ["lib.dll"] = "new", ["Uninstall.exe"] = "uninstaller 2" };
    // Each manifest adds one thing the run must refuse: a second entry differing only in case, an
    // entry for Uninstall.exe, a path climbing out with .., the device name nul, or a digest that
    // doesn't match the candidate's content.
    var manifests = new[] {
      Line("new", "lib.dll") + Line("new", "LIB.dll"),
      Line("new", "lib.dll") + Line("uninstaller 2", "Uninstall.exe"),
      Line("new", "lib.dll") + Line("new", @"..\lib.dll"),
      Line("new", "lib.dll") + Line("new", "nul.txt"),
      Line("other", "lib.dll"),
    };
    foreach (var manifest in manifests) {
      // Stage deletes the installed folder first, so each manifest is tried against an untouched
      // "old" install.
      var staging = wine.Stage("bad", Install("lib.dll", "old"), candidate, manifest);
      Assert.Equal(12, Launch(staging));
      Assert.Equal("12\tIOException", wine.Result(staging));
      Assert.Equal(("old", "uninstaller"), (wine.Read("lib.dll"), wine.Read("Uninstall.exe")));
    }
  }

  [Fact]
  public void AFailureBetweenSwapsRollsTheSwappedFilesBack() {
    // The install has a plain file named blocker, while the candidate needs blocker to be a
    // folder. The run must fail with 12 and leave lib.dll, Uninstall.exe and blocker as they were.
    var staging = wine.Stage("rollback", Install("lib.dll", "old", "blocker", "plain file"), new() { ["lib.dll"] = "new", [@"blocker\x.dll"] = "x", ["Uninstall.exe"] = "uninstaller 2" });
    Assert.Equal(12, Launch(staging));
    Assert.Equal("12\tIOException", wine.Result(staging));
    Assert.Equal(("old", "uninstaller", "plain file"), (wine.Read("lib.dll"), wine.Read("Uninstall.exe"), wine.Read("blocker")));
  }

  [Fact]
  public void ObsoleteRuntimesAreQuarantinedOnlyWhenTheirDigestMatches() {
    // The digest listed for a.dll matches its installed content, while the one for b.pyd doesn't,
    // because that file was installed as "edited". So only a.dll is expected to move under To
    // Delete.
    var obsolete = Line("old runtime", @"_internal\a.dll") + Line("original", @"_internal\b.pyd");
    var staging = wine.Stage("obsolete", Install(@"_internal\a.dll", "old runtime", @"_internal\b.pyd", "edited"), new() { ["Uninstall.exe"] = "uninstaller 2" }, obsolete: obsolete);
    Assert.Equal(0, Launch(staging));
    Assert.False(File.Exists(Path.Combine(wine.Installed, "_internal", "a.dll")));
    Assert.Equal("edited", wine.Read(@"_internal\b.pyd"));
    var moved = Directory.GetFiles(Path.Combine(wine.Backups, "To Delete"), "a.dll", SearchOption.AllDirectories);
    Assert.Equal("old runtime", File.ReadAllText(Assert.Single(moved)));
  }

  [Fact]
  public void WithoutTheUninstallersMutexNothingIsTouched() {
    var staging = wine.Stage("nomutex", Install("lib.dll", "old"), new() { ["lib.dll"] = "new", ["Uninstall.exe"] = "uninstaller 2" });
    // UpgradeSupport.exe is started directly, without the launcher, so nobody holds the
    // uninstaller's mutex.
    Assert.Equal(12, wine.Run(120, staging + @"\UpgradeSupport.exe"));
    Assert.Equal("12\tWaitHandleCannotBeOpenedException", wine.Result(staging));
    Assert.Equal("old", wine.Read("lib.dll"));
  }

  /// <summary>Wine's console ping, installed as the application, keeps running without a window.</summary>
  [Fact]
  public void ARunningApplicationEndsTheRunWithCode10() {
    var staging = wine.Stage("busy", Install("lib.dll", "old"), new() { ["lib.dll"] = "new", ["Uninstall.exe"] = "uninstaller 2" });
    // Ping, with -n 60, runs for about a minute and has no main window, so StopForUpdate's close
    // request can't end it within its wait.
    File.Copy("/usr/lib/x86_64-linux-gnu/wine/x86_64-windows/ping.exe", Path.Combine(wine.Installed, "GigaAM-Dictation.exe"), true);
    using var application = wine.Start(@"C:\Program Files\Dictation Speech Trial\GigaAM-Dictation.exe", "-n", "60", "localhost");
    try {
      // Gives wine time to start ping before UpgradeSupport.exe looks for running copies.
      Thread.Sleep(3000);
      Assert.Equal(10, Launch(staging));
      Assert.Equal("10\tapplication_busy", wine.Result(staging));
      Assert.Equal("old", wine.Read("lib.dll"));
    } finally { application.Kill(true); }
  }
}
