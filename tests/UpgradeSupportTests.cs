using Xunit;

/// <summary>
/// Drives the real UpgradeSupport.exe under wine through Main, as the uninstaller starts it.
/// </summary>
public sealed class UpgradeSupportTests : IClassFixture<Wine> {
  readonly Wine wine;
  public UpgradeSupportTests(Wine wine) { this.wine = wine; }

  static Dictionary<string, string> Install(params string[] more) {
    var files = new Dictionary<string, string> { ["GigaAM-Dictation.exe"] = "app", ["Uninstall.exe"] = "uninstaller", ["TsfDictation.dll"] = "tsf" };
    for (var i = 0; i < more.Length; i += 2) files[more[i]] = more[i + 1];
    return files;
  }

  [Fact]
  public void WithoutTheUninstallersMutexNothingIsTouched() {
    var staging = wine.Stage("nomutex", Install("lib.dll", "old"), new() { ["lib.dll"] = "new", ["Uninstall.exe"] = "uninstaller 2" });
    Assert.Equal(12, wine.Run(120, staging + @"\UpgradeSupport.exe"));
    Assert.Equal("12\tWaitHandleCannotBeOpenedException", wine.Result(staging));
    Assert.Equal("old", wine.Read("lib.dll"));
  }
}
