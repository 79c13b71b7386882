/*
 * Reads the control focused in another process through UI Automation, or in accessible-prefix mode
 * through Active Accessibility and IAccessible2, and writes one pipe-separated record to standard
 * output with short status codes on standard error. Main parses the expected process id and mode,
 * reads a base64 line from standard input, then checks focus, password state, process ownership
 * and text patterns before measuring text on both sides of a single collapsed caret. Context read
 * this way is checked against the nearby text and reduced to two flags plus SHA-256 fingerprints;
 * draft mode appends a length-tagged fingerprint of a wider prefix and of the right-hand text.
 * Verify modes read the identity and those two draft fingerprints from later input lines and print
 * verified when the field text equals the before-state plus the inserted draft.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Accessibility;

/// <summary>
/// Holds no state; every result comes from live automation reads, so focus or the foreground
/// window is read again just before output that depends on it.
/// </summary>
internal static class CaretContext {
    /// <summary>
    /// Called before and after reads in IsHostedField and WriteAccessiblePrefix; the repeated call
    /// confirms the foreground window did not change in between.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    /// <summary>
    /// Returns the thread id; a zero return is treated as failure before the out process id is
    /// trusted.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    /// <summary>
    /// Returns an HRESULT; ReadAccessiblePrefix treats any non-zero value as failure.
    /// </summary>
    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(IntPtr window, uint id, ref Guid requested,
                                                         [MarshalAs(UnmanagedType.Interface)] out IAccessible accessible);

    /// <summary>
    /// Reads ask for one character more than this cap, so an over-long text shows up as a result
    /// longer than the cap and is rejected instead of being silently truncated.
    /// </summary>
    const int MaxPrefixLength = 4096;
    /// <summary>
    /// Caps the inserted draft, the draft prefix, the text right of the caret and the before-length
    /// parsed from a recorded DraftPrefix.
    /// </summary>
    const int MaxDraftLength = 32768;
    // OBJID_CLIENT and STATE_SYSTEM_FOCUSED/STATE_SYSTEM_PROTECTED are fixed native constants.
    const uint ObjIdClient = unchecked((uint)-4);
    const int FocusedState = 0x4;
    const int ProtectedState = 0x20000000;
    // Enough for any realistic context phrase, small enough to keep typing responsive.
    const int AccessiblePrefixLimit = 64;

    /// <summary>
    /// A wrong argument count or an unparsable process id ends the run with no output at all. A
    /// second argument other than the four known modes follows the plain context path.
    /// </summary>
    [MTAThread]
    static void Main(string[] args) {
        int expectedProcess;
        if ((args.Length != 1 && args.Length != 2) || !Int32.TryParse(args[0], out expectedProcess)) {
            return;
        }
        string mode = args.Length == 2 ? args[1] : "";

        // Returns before standard input is read, so in this mode the parent sends no base64 line.
        if (mode == "accessible-prefix") {
            WriteAccessiblePrefix(expectedProcess);
            return;
        }

        try {
            // The parent writes the expected nearby text, base64-encoded, on the first line.
            string nearby = Encoding.UTF8.GetString(Convert.FromBase64String(Console.ReadLine() ?? ""));
            // In verify modes the same decoded line carries the inserted draft, which is passed to
            // VerifyDraft instead of nearby context.
            AutomationElement field = AutomationElement.FocusedElement;
            if (field == null) { Console.Error.WriteLine("uia_no_focus"); return; }

            // Password inputs are intentionally masked everywhere; spoken context or audit
            // fingerprints there would reveal metadata about protected content.
            if (field.Current.IsPassword) {
                Console.Error.WriteLine("uia_password_field");
                return;
            }
            // The foreground HWND may be the field's host.
            if (field.Current.ProcessId != expectedProcess && !IsHostedField(field, expectedProcess)) {
                Console.Error.WriteLine("uia_process_mismatch");
                return;
            }
            // Only draft mode applies the control-type gate; plain context and verify modes do
            // not.
            if (mode == "draft" && RejectsDirectInput(field)) {
                Console.Error.WriteLine("uia_direct_input_blocked");
                return;
            }
            // The runtime id is joined with dots, so {42, 7, 3} becomes "42.7.3"; every record
            // carries it, and verification requires the parent to echo it back exactly.
            string identity = String.Join<int>(".", field.GetRuntimeId());
            object pattern;
            if (!field.TryGetCurrentPattern(TextPattern.Pattern, out pattern)) {
                // An Edit without TextPattern still reports its identity, but no draft
                // context is exposed. Other controls expose no usable fallback.
                if (field.Current.ControlType == ControlType.Edit) {
                    Console.Error.WriteLine("uia_no_text_pattern");
                    // "0|0|" reports both flags as false and gives no fingerprints; the same
                    // fallback shape is used below whenever context cannot be confirmed.
                    Console.Write("0|0|" + identity);
                }
                else if (field.TryGetCurrentPattern(GridItemPattern.Pattern, out pattern)) {
                    // A grid cell exposes neither its characters nor a reliable insertion point.
                    // Never fall through to the unrelated tracker caret that merely owns focus.
                    Console.Error.WriteLine("uia_grid_cell");
                }
                else {
                    Console.Error.WriteLine("uia_not_editor");
                }
                return;
            }

            TextPattern text = (TextPattern)pattern;
            // Verification runs before the selection checks below because VerifyAtCaret reads the
            // selection itself.
            if (mode == "verify" || mode == "verify-paste") {
                VerifyDraft(field, text, identity, nearby, mode == "verify-paste");
                return;
            }
            TextPatternRange[] selections = text.GetSelection();
            // Zero or several selections give no single insertion point, so only the identity is
            // reported.
            if (selections.Length != 1) {
                Console.Error.WriteLine("uia_selection_unavailable");
                Console.Write("0|0|" + identity);
                return;
            }
            TextPatternRange selection = selections[0];
            TextPatternRangeEndpoint start = TextPatternRangeEndpoint.Start;
            TextPatternRangeEndpoint end = TextPatternRangeEndpoint.End;
            TextPatternRange document = text.DocumentRange;
            // A selection that starts before the document start has no usable position and
            // produces no record.
            if (selection.CompareEndpoints(start, document, start) < 0) {
                Console.Error.WriteLine("uia_before_start");
                return;
            }
            // End is not a zero-width insertion point on every control shape, e.g. Word's
            // terminating paragraph mark. Do not invent a caret in that case.
            if (selection.CompareEndpoints(end, document, end) > 0) {
                // ConfirmEditorEnd returns the control value only when it matches both the
                // document and the text up to the caret; the nearby text must then end the value.
                string value = ConfirmEditorEnd(field, document, selection);
                if (value != null && NormalizeSpaces(value).EndsWith(NormalizeSpaces(nearby), StringComparison.Ordinal)) {
                    Console.Error.WriteLine("uia_end_confirmed");
                    using (var hash = SHA256.Create()) {
                        // Record shape is flags|identity|prefix:fingerprint|fingerprint; the right
                        // side is the fingerprint of an empty string because nothing follows the
                        // caret.
                        Console.Write(FormatFlags(value) + "|" + identity + "|prefix:" + Fingerprint(hash, value) + "|" +
                                      Fingerprint(hash, ""));
                        // The draft right side is empty for the same reason, and the whole value
                        // serves as the draft prefix.
                        if (mode == "draft" && StillFocused(field)) WriteDraft(hash, value, "");
                    }
                }
                else Console.Error.WriteLine("uia_after_end");
                return;
            }

            TextPatternRange around = selection.Clone();
            // Collapses the clone to the caret start before widening it backwards by up to 64
            // characters, clamped to the document start.
            around.MoveEndpointByRange(end, selection, start);
            around.MoveEndpointByUnit(start, TextUnit.Character, -AccessiblePrefixLimit);
            if (around.CompareEndpoints(start, document, start) < 0) around.MoveEndpointByRange(start, document, start);
            string preceding = ""; // no preceding character, so no Space before a fresh sentence
            // Text is read only when the widened range actually starts before the caret.
            if (around.CompareEndpoints(start, selection, start) < 0) {
                around.MoveEndpointByRange(end, selection, start);
                // A 64-character unit move can still yield more UTF-16 text than expected; a read
                // that fills the whole 257 cap is treated as an unbounded range and refused on the
                // next line.
                preceding = around.GetText(257);
            }
            if (preceding.Length == 257) { Console.Error.WriteLine("uia_bounds_unavailable"); Console.Write("0|0|" + identity); return; }
            // The nearby text from the parent must end the preceding window after NBSP
            // normalization; otherwise the caret is not where the parent expects it.
            if (!NormalizeSpaces(preceding).EndsWith(NormalizeSpaces(nearby), StringComparison.Ordinal)) {
                Console.Error.WriteLine("uia_suffix_unconfirmed"); Console.Write("0|0|" + identity); return;
            }
            // Flags are computed before the selection check so a non-empty selection still reports
            // them.
            string flags = FormatFlags(preceding);
            // A non-empty selection would be replaced rather than extended, so fingerprints are
            // withheld and only flags and identity are written.
            if (selection.CompareEndpoints(start, selection, end) != 0) {
                Console.Error.WriteLine("uia_nonempty_selection"); Console.Write(flags + "|" + identity); return;
            }
            TextPatternRange after = selection.Clone();
            // Mirrors the backward window: up to 64 characters forward, clamped to the document
            // end, then the start pinned to the caret.
            after.MoveEndpointByUnit(end, TextUnit.Character, AccessiblePrefixLimit);
            if (after.CompareEndpoints(end, document, end) > 0) after.MoveEndpointByRange(end, document, end);
            after.MoveEndpointByRange(start, selection, start);
            string following = after.GetText(257);
            if (following.Length == 257) { Console.Error.WriteLine("uia_bounds_unavailable"); Console.Write(flags + "|" + identity); return; }
            using (var hash = SHA256.Create()) {
                // The full prefix up to 4096 characters is tried first; if it is too long or
                // drifts from the nearby text it is null.
                string prefix = TryReadPrefix(text, selection, preceding);
                // The "prefix:" tag marks a fingerprint of the whole text before the caret; an
                // untagged value is only the 64-character window, so the parent can tell the two
                // apart.
                string contextPrefix = prefix == null ? Fingerprint(hash, preceding) : "prefix:" + Fingerprint(hash, prefix);
                Console.Write(flags + "|" + identity + "|" + contextPrefix + "|" + Fingerprint(hash, following));
                if (mode == "draft") {
                    // Re-read with the larger draft cap.
                    // Failure is non-fatal and merely leaves fingerprint-only context in place.
                    string wider = prefix ?? TryReadPrefix(text, selection, preceding, MaxDraftLength);
                    string right = TryReadDraftRight(text, selection);
                    // WriteDraft writes nothing when either side is null, so the record keeps only
                    // its four base fields.
                    if (StillFocused(field)) WriteDraft(hash, wider, right);
                }
            }
        }
        catch (ElementNotAvailableException) { Console.Error.WriteLine("uia_element_unavailable"); }
        catch (InvalidOperationException) { Console.Error.WriteLine("uia_invalid_operation"); }
        catch (COMException) { Console.Error.WriteLine("uia_com_error"); }
    }

    // A focused Edit endpoint can legitimately report a malformed or unconfigured range. The
    // control Value is corroboration, never a generic fallback, and must equal both the document
    // and the text before the focused caret before its terminal characters are fingerprinted.
    static string ConfirmEditorEnd(AutomationElement field, TextPatternRange document, TextPatternRange caret) {
        var start = TextPatternRangeEndpoint.Start;
        var end = TextPatternRangeEndpoint.End;
        // Only a focused Edit with a collapsed caret qualifies; anything else gives null before
        // any value is read.
        if (field.Current.ControlType != ControlType.Edit || !field.Current.HasKeyboardFocus ||
            caret.CompareEndpoints(start, caret, end) != 0) return null;
        AutomationElement parent = caret.GetEnclosingElement();
        // Walks at most eight raw-view parents up from the caret's enclosing element; a caret
        // whose enclosing element does not lead back to the field within that depth is rejected on
        // the next line.
        for (int depth = 0; depth < 8 && parent != null && !Automation.Compare(parent, field); depth++)
            parent = TreeWalker.RawViewWalker.GetParent(parent);
        if (parent == null || !Automation.Compare(parent, field)) return null;
        object valuePattern;
        if (!field.TryGetCurrentPattern(ValuePattern.Pattern, out valuePattern)) return null;
        var info = ((ValuePattern)valuePattern).Current;
        string value = info.Value;
        // Read-only, empty or over-4096 values are refused so the fingerprinted text stays within
        // the prefix cap.
        if (info.IsReadOnly || String.IsNullOrEmpty(value) || value.Length > MaxPrefixLength) return null;
        var gap = caret.Clone();
        // Moving the clone's start to the document end leaves only the span between the document
        // end and the projected caret end, which must hold no text.
        gap.MoveEndpointByRange(start, document, end);
        var through = caret.Clone();
        // Spans from the document start to the caret end, i.e. everything the caret claims lies
        // before it.
        through.MoveEndpointByRange(start, document, start);
        if (!MatchesEditorEnd(value, document.GetText(MaxPrefixLength + 1), through.GetText(MaxPrefixLength + 1),
                              gap.GetText(1))) return null;
        // Focus is read again after the reads so a focus change during them yields null.
        AutomationElement focused = AutomationElement.FocusedElement;
        return focused != null && Automation.Compare(focused, field) ? value : null;
    }

    internal static bool MatchesEditorEnd(string value, string document, string prefix, string gap) {
        if (String.IsNullOrEmpty(value) || value.Length > MaxPrefixLength || gap != "") return false;
        string normalized = NormalizeSpaces(value);
        return NormalizeSpaces(document) == normalized && NormalizeSpaces(prefix) == normalized;
    }

    // New typing must ask standard control types before probing a pattern: some grids can
    // expose TextPattern through Edit-like containers, but their exposed text is grid headers.
    static bool RejectsDirectInput(AutomationElement field) {
        // Disabled fields and the listed non-text types are rejected; an Edit without ValuePattern
        // and every other control type are let through.
        var type = field.Current.ControlType;
        if (!field.Current.IsEnabled || IsNonTextControl(type)) return true;
        object pattern;
        // Inserting into a read-only Edit value would duplicate rather than modify an editor region.
        return type == ControlType.Edit && field.TryGetCurrentPattern(ValuePattern.Pattern, out pattern) &&
               ((ValuePattern)pattern).Current.IsReadOnly;
    }

    static bool IsNonTextControl(ControlType type) {
        // Fourteen control types; Document, Custom and all types not listed here are treated as
        // text-capable.
        return type == ControlType.Button || type == ControlType.CheckBox || type == ControlType.RadioButton ||
               type == ControlType.Menu || type == ControlType.MenuBar || type == ControlType.MenuItem ||
               type == ControlType.Hyperlink || type == ControlType.Tab || type == ControlType.TabItem ||
               type == ControlType.List || type == ControlType.ListItem || type == ControlType.Tree ||
               type == ControlType.TreeItem || type == ControlType.ToolBar;
    }

    // The first flag tells whether the last character is readable text; the second whether the
    // last readable character on the current line is anything other than a period.
    static string FormatFlags(string preceding) {
        // Examples: "word" gives "1|1"; "Hello." gives "1|0"; "Hello.  " gives "0|0" because the
        // scan skips gaps back to the period; "" gives "0|0".
        bool space = preceding.Length > 0 && !IsGap(preceding[preceding.Length - 1]);
        bool sentence = false;
        for (int i = preceding.Length - 1; i >= 0; i--) {
            char c = preceding[i];
            // A line or paragraph separator ends the scan, so a period on an earlier line does not
            // set the second flag; "Hi\n" gives "0|0".
            if (c == '\r' || c == '\n' || c == '\u2028' || c == '\u2029') break;
            if (!IsGap(c)) { sentence = c != '.'; break; }
        }
        return (space ? "1" : "0") + "|" + (sentence ? "1" : "0");
    }

    // A drifting prefix fails verification, leaving the fingerprint fallback in place. Callers may
    // deliberately over-read, but must not retain more than their storage budget.
    static string TryReadPrefix(TextPattern pattern, TextPatternRange caret, string nearby, int maxLength = MaxPrefixLength) {
        try {
            var document = pattern.DocumentRange;
            var start = TextPatternRangeEndpoint.Start;
            var end = TextPatternRangeEndpoint.End;
            // Zero means the caret sits at the document start, which yields an empty prefix
            // without a read.
            int comparison = caret.CompareEndpoints(start, document, start);
            if (comparison < 0 || caret.CompareEndpoints(start, document, end) > 0) return null;
            // Pulls the range end back to the caret start so the range covers the document start
            // up to the caret.
            document.MoveEndpointByRange(end, caret, start);
            string prefix = comparison == 0 ? "" : document.GetText(maxLength + 1);
            // Results longer than maxLength are rejected rather than cut, so a returned prefix is
            // always complete and ends with the nearby text.
            return prefix.Length <= maxLength && NormalizeSpaces(prefix).EndsWith(NormalizeSpaces(nearby), StringComparison.Ordinal)
                   ? prefix : null;
        }
        catch (ElementNotAvailableException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (COMException) { return null; }
    }

    static string TryReadDraftRight(TextPattern pattern, TextPatternRange caret) {
        var document = pattern.DocumentRange;
        var start = TextPatternRangeEndpoint.Start;
        var end = TextPatternRangeEndpoint.End;
        int comparison = caret.CompareEndpoints(start, document, end);
        // A caret outside the document gives null, which suppresses the draft fields.
        if (comparison > 0 || caret.CompareEndpoints(start, document, start) < 0) return null;
        if (comparison == 0) return "";  // valid caret at the end of the exposed document
        document.MoveEndpointByRange(start, caret, start);
        // Reads from the caret to the document end; one character over the cap marks the text as
        // too long.
        string right = document.GetText(MaxDraftLength + 1);
        return right.Length <= MaxDraftLength ? right : null;
    }

    static void WriteDraft(SHA256 hash, string left, string right) {
        // Appends "|length:fingerprint|fingerprint", e.g. "|12:" followed by the 44-character
        // base64 hash of the left text, then the right text's hash.
        if (left != null && right != null) Console.Write("|" + DraftPrefix(hash, left) + "|" + Fingerprint(hash, right));
    }

    // Read the draft a second time to verify our own inserted text. This helper only anchors the
    // recorded before state to the same app process, keyboard-focused element and caret.
    static void VerifyDraft(AutomationElement field, TextPattern pattern, string identity, string inserted, bool forClipboard) {
        // Input order after the draft line is identity, before-left, before-right; an empty or
        // over-32768 draft, or an identity line that differs, ends silently with no output.
        if (inserted.Length == 0 || inserted.Length > MaxDraftLength || identity != Console.ReadLine()) return;
        string beforeLeft = Console.ReadLine();
        string beforeRight = Console.ReadLine();
        TextPatternRange document = pattern.DocumentRange;
        // Paste verification tries the whole control or document value first and falls back to the
        // caret check; plain verify only checks at the caret.
        bool verified = (forClipboard && VerifyPastedValue(field, document, inserted, beforeLeft, beforeRight)) ||
                        VerifyAtCaret(field, pattern, document, inserted, beforeLeft, beforeRight);
        // The only output is the word verified; every failure writes nothing to standard output.
        if (verified && StillFocused(field)) Console.Write("verified");
    }

    static bool VerifyAtCaret(AutomationElement field, TextPattern pattern, TextPatternRange document,
                              string inserted, string beforeLeft, string beforeRight) {
        TextPatternRange[] selections = pattern.GetSelection();
        if (selections.Length != 1) return false;
        TextPatternRange caret = selections[0];
        var start = TextPatternRangeEndpoint.Start;
        var end = TextPatternRangeEndpoint.End;
        // The draft must have left a collapsed caret after insertion; a selection fails
        // verification.
        if (caret.CompareEndpoints(start, caret, end) != 0) return false;
        bool projectedEnd = caret.CompareEndpoints(end, document, end) > 0;
        // A caret projected past the document end uses the corroborated control value as the left
        // side and an empty right side.
        string left = projectedEnd
            ? ConfirmEditorEnd(field, document, caret)
            : TryReadPrefix(pattern, caret, "", MaxDraftLength);
        string right = projectedEnd ? "" : TryReadDraftRight(pattern, caret);
        return MatchesDraft(left, right, inserted, beforeLeft, beforeRight);
    }

    // Prefer the exact ValuePattern of a writable Edit before falling back to the document text.
    static bool VerifyPastedValue(AutomationElement field, TextPatternRange document, string inserted, string beforeLeft, string beforeRight) {
        if (field.Current.ControlType == ControlType.Edit) {
            object valuePattern;
            if (field.TryGetCurrentPattern(ValuePattern.Pattern, out valuePattern)) {
                var value = ((ValuePattern)valuePattern).Current;
                // A writable Edit value is compared first; a read-only value or mismatch falls
                // through to the document text.
                if (!value.IsReadOnly && MatchesDraftValue(value.Value, inserted, beforeLeft, beforeRight)) return true;
            }
        }
        // MatchesDraftValue rejects any text longer than 65536 plus the draft length, so reading
        // one more character makes an over-long document fail instead of being compared truncated.
        string documentText = document.GetText(65536 + inserted.Length + 1);
        return MatchesDraftValue(documentText, inserted, beforeLeft, beforeRight);
    }

    // Focus is not owned context. A web content descendant may be the focused UIA element even
    // when its enclosing top-level HWND is the recorded host, so prove that hosted case structurally.
    static bool IsHostedField(AutomationElement field, int processId) {
        IntPtr window = GetForegroundWindow();
        uint foregroundProcess;
        // The foreground window must belong to the expected process before the field's ancestry is
        // checked.
        if (window == IntPtr.Zero || GetWindowThreadProcessId(window, out foregroundProcess) == 0 ||
            foregroundProcess != processId) return false;
        // After the ancestry walk the field must still have focus and the foreground window must
        // be unchanged.
        return IsWithinWindow(field, AutomationElement.FromHandle(window)) && StillFocused(field) &&
               GetForegroundWindow() == window;
    }

    internal static bool IsWithinWindow(AutomationElement field, AutomationElement window) {
        AutomationElement parent = field;
        var walker = TreeWalker.RawViewWalker;
        // The field itself counts at depth zero; at most 64 elements are compared on the way up.
        for (int depth = 0; depth < AccessiblePrefixLimit && parent != null; depth++) {
            if (Automation.Compare(parent, window)) return true;
            parent = walker.GetParent(parent);
        }
        return false;
    }

    static bool StillFocused(AutomationElement field) {
        AutomationElement focused = AutomationElement.FocusedElement;
        // Automation.Compare matches by runtime identity, and HasKeyboardFocus is required too, so
        // an element that reports focus without keyboard focus fails.
        return focused != null && Automation.Compare(focused, field) && focused.Current.HasKeyboardFocus;
    }

    // The verified draft is the recorded prefix followed by the inserted text, with the recorded
    // text on the right of the caret unchanged.
    internal static bool MatchesDraft(string left, string right, string inserted,
                                      string beforeLeft, string beforeRight) {
        // NormalizeSpaces swaps one character for one, so the normalized suffix check and the raw
        // length cut below stay aligned.
        if (left == null || right == null ||
            !NormalizeSpaces(left).EndsWith(NormalizeSpaces(inserted), StringComparison.Ordinal)) return false;
        using (var hash = SHA256.Create()) {
            // Compare normalized SHA-256 fingerprints rather than raw UIA text.
            string before = left.Substring(0, left.Length - inserted.Length);
            // Example: left "Say hello" and inserted "hello" give before "Say "; beforeLeft must
            // be "4:" plus the fingerprint of "Say ", or that fingerprint alone.
            return (DraftPrefix(hash, before) == beforeLeft || Fingerprint(hash, before) == beforeLeft) &&
                   Fingerprint(hash, right) == beforeRight;
        }
    }

    // A capped read may remove the right boundary. Use the exact control value instead of
    // generic TextPattern when it is available.
    internal static bool MatchesDraftValue(string value, string inserted, string beforeLeft, string beforeRight) {
        if (value == null || String.IsNullOrEmpty(inserted) || String.IsNullOrEmpty(beforeLeft) ||
            value.Length > 65536 + inserted.Length) return false;
        // Base64 never contains a colon, so a plain fingerprint without a length tag fails here.
        int index = beforeLeft.IndexOf(':');
        int beforeLength;
        // NumberStyles.None refuses signs, spaces and separators in the length.
        if (index <= 0 || !Int32.TryParse(beforeLeft.Substring(0, index), NumberStyles.None,
                                          CultureInfo.InvariantCulture, out beforeLength) ||
            beforeLength > MaxDraftLength || beforeLength > value.Length - inserted.Length) return false;
        // Example: beforeLeft "4:…" with inserted "hello" gives split 9, so the first nine
        // characters are the left side and the rest must match the recorded right fingerprint.
        int split = beforeLength + inserted.Length;
        return MatchesDraft(value.Substring(0, split), value.Substring(split), inserted, beforeLeft, beforeRight);
    }

    // Canonical, prefix-safe boundary text. Never persist the raw before prefix; a
    // trailing "ectl" must not look like the correct claimed-inserted "control".
    static string DraftPrefix(SHA256 hash, string text) {
        // Format is the decimal UTF-16 length, a colon and the fingerprint, e.g. "4:" plus 44
        // base64 characters; MatchesDraftValue parses the length back to split a value.
        return text.Length.ToString(CultureInfo.InvariantCulture) + ":" + Fingerprint(hash, text);
    }

    static bool IsGap(char character) {
        // Besides whitespace this counts NUL and three further code points as gaps, so FormatFlags
        // skips them like spaces.
        return Char.IsWhiteSpace(character) || character == 0 || character == '\u200B' ||
               character == '\uFEFF' || character == '\uFFFC';
    }

    // Prefixes are persisted as lengths plus a fingerprint, never raw plaintext suffixes.
    static string Fingerprint(SHA256 hash, string text) {
        // Hashes the NBSP-normalized text as UTF-16 bytes; a 32-byte SHA-256 digest always encodes
        // to 44 base64 characters. The caller's SHA256 instance is reused across calls.
        return Convert.ToBase64String(hash.ComputeHash(Encoding.Unicode.GetBytes(NormalizeSpaces(text))));
    }

    // Chromium/WebKit use a nonbreaking space as their internal caret anchor for otherwise
    // empty lines; treat it as an ordinary space when comparing text.
    static string NormalizeSpaces(string text) { return text.Replace('\u00A0', ' '); }

    // Reports the spacing flags of the text before the IAccessible2 caret of the focused
    // accessible object in the foreground window.
    static void WriteAccessiblePrefix(int expectedProcess) {
        // Bind the accessible tree to the app observed at selection. A later/stale HWND with
        // focus would otherwise be able to pass caret text back into the mutation.
        IntPtr window = GetForegroundWindow();
        uint foregroundProcess;
        // The foreground window must belong to the expected process before its accessible tree is
        // read.
        if (window == IntPtr.Zero || GetWindowThreadProcessId(window, out foregroundProcess) == 0 ||
            foregroundProcess != expectedProcess) return;
        try {
            string prefix = ReadAccessiblePrefix(window);
            // Output is the two flags only, e.g. "1|0", written only when the same window is still
            // in the foreground.
            if (prefix != null && GetForegroundWindow() == window) Console.Write(prefix);
        }
        catch (COMException) { Console.Error.WriteLine("ia2_prefix_error"); }
        catch (InvalidCastException) { Console.Error.WriteLine("ia2_prefix_error"); }
    }

    static string ReadAccessiblePrefix(IntPtr window) {
        // This IID is passed both as the requested interface here and as the service id in
        // QueryService below.
        Guid accessibleId = typeof(IAccessible).GUID;
        IAccessible root;
        if (AccessibleObjectFromWindow(window, ObjIdClient, ref accessibleId, out root) != 0) return null;
        IAccessible field = AccessibleFocus(root);
        if (field == null) return null;
        // Child id 0 asks for the object's own state; a non-integer state is rejected on the next
        // line.
        object state = field.get_accState(0);
        // Re-check protection on the accessible object itself.
        if (!(state is int) || ((int)state & ProtectedState) != 0) return null;
        // Use the accessible focus object to query service; root may expose the service while
        // the focused child owns the live caret.
        var provider = field as IAccessibleServiceProvider;
        // Read from the Guid attribute on IAccessibleText declared below.
        var textInterface = typeof(IAccessibleText).GUID;
        IAccessibleText text;
        if (provider == null || provider.QueryService(ref accessibleId, ref textInterface, out text) != 0 || text == null) return null;
        int offset, selectionCount;
        // Each call must return zero, the caret offset must be non-negative, and at most one
        // selection is allowed.
        if (text.GetCaretOffset(out offset) != 0 || offset < 0 ||
            text.GetSelectionCount(out selectionCount) != 0 || selectionCount < 0 || selectionCount > 1) return null;
        int selectionStart, selectionEnd;
        if (selectionCount == 1) {
            if (text.GetSelection(0, out selectionStart, out selectionEnd) != 0 ||
                selectionStart < 0 || selectionEnd < 0) return null;
            // With a selection the prefix ends at its lower bound, so a backward selection gives
            // the same position.
            offset = Math.Min(selectionStart, selectionEnd);
        }
        // Example: offset 10 reads characters 0 to 10; offset 500 reads 436 to 500.
        int readLength = Math.Min(offset, AccessiblePrefixLimit);
        string prefix = "";
        if (readLength != 0 &&
            (text.GetText(offset - readLength, offset, out prefix) != 0 || prefix == null || prefix.Length != readLength)) return null;
        return FormatFlags(prefix);
    }

    // A descendant can own focus while the caller queried the parent accessible. Walk the
    // conventional focus chain, with a bounded depth, rather than querying only one level.
    static IAccessible AccessibleFocus(IAccessible element) {
        for (int depth = 0; depth < 10 && element != null; depth++) {
            object state = element.accFocus;
            // An integer 0 means the element itself holds focus.
            if (state is int && (int)state == 0) return element;
            var child = state as IAccessible;
            // A positive child id is resolved through get_accChild; a result that is not an
            // IAccessible leaves child null with non-null state, so the next pass ends on null.
            if (child == null && state is int && (int)state > 0) child = element.get_accChild(state) as IAccessible;
            // A child that is the element itself would loop forever, so it is returned directly.
            if (Object.ReferenceEquals(child, element)) return element;
            if (child == null && state == null) {
                // Some text descendants report accFocus == null.
                // Never treat every null as success: require the still-queried element to be
                // actually focused before its text is returned.
                object ownState = element.get_accState(0);
                return ownState is int && ((int)ownState & FocusedState) != 0 ? element : null;
            }
            // Steps one level down; ten levels without a result give null.
            element = child;
        }
        return null;
    }

    // {6D5140C1-7436-11CE-8034-00AA006009FA} is IServiceProvider.
    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAccessibleServiceProvider {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int, and the out parameter is typed directly as
        /// IAccessibleText.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueryService(ref Guid service, ref Guid requested, [MarshalAs(UnmanagedType.Interface)] out IAccessibleText value);
    }

    /// <summary>
    /// Declaration order fixes each method's vtable slot, so the order of these members must stay
    /// as it is; PreserveSig returns each HRESULT as an int that callers test against zero.
    /// </summary>
    [ComImport, Guid("24FD2FFB-3AAD-4A08-8335-A3AD89C0FB4B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAccessibleText {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int AddSelection(int start, int end);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetAttributes(int offset, out int start, out int end,
            [MarshalAs(UnmanagedType.BStr)] out string attributes);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCaretOffset(out int offset);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCharacterExtents(int offset, int coordType, out int x, out int y, out int width, out int height);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetSelectionCount(out int count);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetOffsetAtPoint(int x, int y, int coordType, out int offset);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetSelection(int index, out int start, out int end);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetText(int start, int end, [MarshalAs(UnmanagedType.BStr)] out string text);
    }
}
