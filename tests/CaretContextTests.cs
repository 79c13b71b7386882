using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Runs the real CaretContext.exe under mono through Main, over a focused field described for the
/// UI Automation and user32/oleacc stand-ins in stubs/.
/// </summary>
public sealed class CaretContextTests {
  static readonly string Output = Path.Combine(Wine.Root, "out");

  /// <summary>Returns standard output and standard error of one run.</summary>
  static (string Out, string Error) Run(string field, string mode, params string[] input) {
    var description = Path.GetTempFileName();
    File.WriteAllText(description, field);
    var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    info.ArgumentList.Add(Path.Combine(Output, "net48", "CaretContext.exe")); info.ArgumentList.Add("7");
    if (mode != "") info.ArgumentList.Add(mode);
    info.Environment["CARET_FIELD"] = description; info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Output, "native");
    using var process = Process.Start(info)!;
    foreach (var line in input) process.StandardInput.WriteLine(line);
    process.StandardInput.Close();
    var error = process.StandardError.ReadToEndAsync();
    var output = process.StandardOutput.ReadToEnd();
    Assert.True(process.WaitForExit(60000));
    File.Delete(description);
    return (output, error.Result.Trim());
  }

  static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
  static string Fp(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.Unicode.GetBytes(text)));

  [Fact]
  public void PlainRecordGivesFlagsIdentityAndFingerprints() {
    Assert.Equal("1|1|42.7.1|prefix:" + Fp("Say hello") + "|" + Fp(" world"), Run("process=7\ntext=Say hello world\nselection=9", "", Base64("hello")).Out);
  }

  [Fact]
  public void DraftAppendsTheLengthTaggedPrefixAndTheRightSide() {
    var record = Run("process=7\ntext=Hi. So\nselection=4", "draft", Base64("Hi. ")).Out;
    Assert.Equal("0|0|42.7.1|prefix:" + Fp("Hi. ") + "|" + Fp("So") + "|4:" + Fp("Hi. ") + "|" + Fp("So"), record);
  }

  [Fact]
  public void VerifyPrintsVerifiedOnlyForTheRecordedStatePlusTheDraft() {
    var before = "4:" + Fp("Say ");
    Assert.Equal("verified", Run("process=7\ntext=Say hello tail\nselection=9", "verify", Base64("hello"), "42.7.1", before, Fp(" tail")).Out);
    Assert.Equal("", Run("process=7\ntext=Say hello tail\nselection=9", "verify", Base64("hello"), "42.7.2", before, Fp(" tail")).Out);
  }

  [Fact]
  public void VerifyRules() {
    const string pasted = "process=7\ntext=Say hello tail\nselection=4";
    // At the caret the untagged fingerprint of the left side is accepted too.
    Assert.Equal("verified", Run("process=7\ntext=Say hello tail\nselection=9", "verify", Base64("hello"), "42.7.1", Fp("Say "), Fp(" tail")).Out);
    // The right side must be unchanged, and the caret must sit right after the draft.
    Assert.Equal("", Run("process=7\ntext=Say hello tails\nselection=9", "verify", Base64("hello"), "42.7.1", Fp("Say "), Fp(" tail")).Out);
    Assert.Equal("", Run(pasted, "verify", Base64("hello"), "42.7.1", "4:" + Fp("Say "), Fp(" tail")).Out);
    // A paste is found in the control value wherever the caret is, split by the tagged length;
    // without the tag, or with a wrong length, the value does not match.
    Assert.Equal("verified", Run(pasted, "verify-paste", Base64("hello"), "42.7.1", "4:" + Fp("Say "), Fp(" tail")).Out);
    Assert.Equal("", Run(pasted, "verify-paste", Base64("hello"), "42.7.1", Fp("Say "), Fp(" tail")).Out);
    Assert.Equal("", Run(pasted, "verify-paste", Base64("hello"), "42.7.1", "3:" + Fp("Say "), Fp(" tail")).Out);
  }

  [Fact]
  public void FieldsWithoutASingleReadableCaretGiveNoContext() {
    Assert.Equal(("", "uia_password_field"), Run("process=7\npassword=1\ntext=secret", "", Base64("secret")));
    Assert.Equal(("", "uia_process_mismatch"), Run("process=8\ntext=word", "", Base64("word")));
    Assert.Equal(("0|0|42.7.1", "uia_no_text_pattern"), Run("process=7\ntext=word\npatterns=Value", "", Base64("word")));
    Assert.Equal(("", "uia_grid_cell"), Run("process=7\ntype=DataItem\ntext=word\npatterns=GridItem", "", Base64("word")));
    Assert.Equal(("1|0|42.7.1", "uia_nonempty_selection"), Run("process=7\ntext=Hi. Go\nselection=3,6", "", Base64("Hi.")));
  }

  /// <summary>A caret reported past the document end is trusted only when the control value confirms it.</summary>
  [Fact]
  public void EditorEndRules() {
    Assert.Equal(("1|1|42.7.1|prefix:" + Fp("Go on") + "|" + Fp(""), "uia_end_confirmed"), Run("process=7\ntext=Go on\nselection=6", "", Base64("on")));
    Assert.Equal(("", "uia_after_end"), Run("process=7\ntext=Go on\nselection=6\nvalue=Go on!", "", Base64("on")));
    Assert.Equal(("", "uia_after_end"), Run("process=7\ntext=Go on\nselection=6\nreadonly=1", "", Base64("on")));
  }

  [Fact]
  public void AccessiblePrefixGivesTheFlagsBeforeTheCaretOrTheSelectionsLowerBound() {
    Assert.Equal("1|1", Run("process=7\ntext=Hello. Go", "accessible-prefix").Out);
    Assert.Equal("1|0", Run("process=7\ntext=Hello. Go\nselection=9,6", "accessible-prefix").Out);
  }

  [Fact]
  public void AccessiblePrefixPrintsNothingForAnotherForegroundProcessOrAProtectedField() {
    Assert.Equal("", Run("process=7\nforeground=8\ntext=Hello. Go", "accessible-prefix").Out);
    Assert.Equal("", Run("process=7\ntext=Hello. Go\nprotected=1", "accessible-prefix").Out);
  }
}
