namespace CylaTix.Core;

/// <summary>
/// The dictation card's paste flow as pure rules, so they can be tested
/// without a window, a clock or the clipboard.
/// </summary>
public static class PasteLogic
{
    /// <summary>
    /// Proceed runs the poll loop; ProceedFocusUntrustworthy runs it but caps the verdict at
    /// Unverifiable; NowhereToGo means the focused control takes no text.
    /// </summary>
    public enum PrePasteRoute
    {
        Proceed,
        ProceedFocusUntrustworthy,
        NowhereToGo,
    }

    /// <summary>
    /// UIA ControlType ids (matching
    /// System.Windows.Automation.ControlType.Id): Button, Edit, Document,
    /// Window, Pane.
    /// </summary>
    public const int ControlTypeButton = 50000;
    public const int ControlTypeEdit = 50004;
    public const int ControlTypeDocument = 50030;
    public const int ControlTypeWindow = 50032;
    public const int ControlTypePane = 50033;

    /// <summary>
    /// UIA ControlType ids the pre-paste focus check treats as non-editable.
    /// Edit, ComboBox, Custom, Document, Window and Pane are deliberately
    /// not here.
    /// </summary>
    public static readonly HashSet<int> NonEditableControlTypes =
    [
        50000, 50001, 50002, 50005, 50006, 50007, 50008, 50009, 50010,
        50011, 50012, 50013, 50014, 50015, 50017, 50018, 50019, 50020,
        50021, 50022, 50023, 50024, 50026, 50027, 50031, 50034, 50035,
        50037, 50038, 50039, 50040,
    ];

    /// <summary>
    /// The card a verdict renders as: none once the paste is confirmed,
    /// ProvableFailure for a failed paste, Gentle for everything else.
    /// </summary>
    public static RecoveryCardClass? CardFor(PasteVerdict verdict)
    {
        // Only Confirmed hides the card, so any verdict added later falls through to the gentle
        // card.
        switch (verdict)
        {
            case PasteVerdict.Confirmed:
                return null;
            case PasteVerdict.Failed:
                return RecoveryCardClass.ProvableFailure;
            default:
                return RecoveryCardClass.Gentle;
        }
    }

    /// <summary>
    /// Every card class pastes the kept text again on a whole-card click.
    /// </summary>
    public static bool PastesOnWholeCardClick(RecoveryCardClass cardClass) => true;

    /// <summary>
    /// Only the gentle card is dismissed by typing.
    /// </summary>
    public static bool DismissesOnTyping(RecoveryCardClass cardClass)
        => cardClass == RecoveryCardClass.Gentle;

    /// <summary>
    /// The focus-side rules, before the poll loop runs. A null element
    /// proceeds; the foreground Window proceeds but with its focus marked
    /// untrustworthy; a known non-editable control type means there is
    /// nothing to go into; anything else proceeds.
    /// </summary>
    public static PrePasteRoute RouteFor(bool elementFound, int controlType)
    {
        // With no focused element nothing can be ruled out, so the paste is still attempted.
        if (!elementFound)
        {
            return PrePasteRoute.Proceed;
        }
        // Window is checked before the set lookup; it is deliberately absent from the set, so a
        // focused top-level window still gets a paste attempt.
        if (controlType == ControlTypeWindow)
        {
            return PrePasteRoute.ProceedFocusUntrustworthy;
        }
        return NonEditableControlTypes.Contains(controlType)
            ? PrePasteRoute.NowhereToGo
            : PrePasteRoute.Proceed;
    }

    /// <summary>
    /// The verdict after the whole poll loop: untrustworthy focus is
    /// Unverifiable; otherwise readable content holding the paste is
    /// Confirmed, and anything else is Unverifiable. The length inputs do
    /// not change the verdict.
    /// </summary>
    public static PasteVerdict VerdictAfterPoll(
        bool focusUntrustworthy,
        bool lengthWasReadable,
        bool lengthChanged,
        bool contentWasReadable,
        bool contentPresent)
    {
        // Focus on a bare Window may not be the control that received the paste, so even found
        // content cannot confirm it.
        if (focusUntrustworthy)
        {
            return PasteVerdict.Unverifiable;
        }
        // Only the content read decides; lengthWasReadable and lengthChanged are accepted but
        // ignored, so a changed length alone never confirms.
        return contentWasReadable && contentPresent
            ? PasteVerdict.Confirmed
            : PasteVerdict.Unverifiable;
    }

    /// <summary>
    /// The poll loop's cap on checks: 10 when the text pattern is not
    /// readable or the app is demoted, else the standard 40.
    /// </summary>
    public static int PollTicksFor(bool textPatternReadable, bool demoted)
        => !textPatternReadable || demoted ? 10 : 40;

    /// <summary>
    /// Records a card shown now and drops cards older than the window.
    /// True when an earlier card is still inside the window, so this is
    /// the second card within it.
    /// </summary>
    public static bool IsSecondCardWithinWindow(List<DateTime> recent, DateTime now, double windowSeconds)
    {
        recent.RemoveAll(t => (now - t).TotalSeconds > windowSeconds);
        recent.Add(now);
        return recent.Count >= 2;
    }

    /// <summary>
    /// The second-card wake may run when none ran yet or the last one is at
    /// least a minute old.
    /// </summary>
    public static bool SecondCardWakeAllowed(DateTime? lastWake, DateTime now)
        => lastWake is not DateTime last || (now - last).TotalSeconds >= 60;

    /// <summary>
    /// The focus wake is allowed only 5 s or more after the last posted
    /// paste: sooner, the wake's typed letter could land after the paste and
    /// erase it.
    /// </summary>
    public static bool WakeAllowedAfterPost(double secondsSincePost)
        => secondsSincePost >= 5;

    /// <summary>
    /// True when the wake's typed 'a' is still in front of the caret: the
    /// text before the caret after the wake is the text before it plus "a".
    /// The read may be a window of fixed width, where the letter shifts it
    /// by one, so the earlier read need only end with what precedes the "a".
    /// Either read missing gives false.
    /// </summary>
    public static bool StrayLetterLeft(string? before, string? beforeAfterWake)
        => before is not null && beforeAfterWake is not null && beforeAfterWake != before
           && beforeAfterWake.EndsWith('a') && before.EndsWith(beforeAfterWake[..^1], StringComparison.Ordinal);

    /// <summary>
    /// True when the field is shorter after the wake than before it. Either
    /// length unknown gives false.
    /// </summary>
    public static bool WakeLostText(int? lengthBefore, int? lengthAfter)
        => lengthBefore is int b && lengthAfter is int a && a < b;

    /// <summary>
    /// The insert-at-caret fallback runs only for a writable value whose
    /// caret is known or which is empty, and whose length is under the
    /// read cap.
    /// </summary>
    public static bool ShouldTryUiaInsert(
        bool valueWritable,
        bool caretKnown,
        int fieldLength,
        int textReadCap)
        => valueWritable && (caretKnown || fieldLength == 0) && fieldLength < textReadCap;

    /// <summary>
    /// The insert-at-caret splice: fullText[0..caret] + paste +
    /// fullText[caret + selectedLength..], with the caret after the paste
    /// (the selection is replaced). Offsets are UTF-16 units, clamped into
    /// the text.
    /// </summary>
    public static (string Text, int Caret) SpliceForInsert(
        string fullText, int caretOffset, int selectedLength, string paste)
    {
        // The caret is clamped first so the selection clamp can measure the room left after it;
        // e.g. text of 10, caret 12 and selection 5 give caret 10 and selection 0.
        int caret = Math.Clamp(caretOffset, 0, fullText.Length);
        int selected = Math.Clamp(selectedLength, 0, fullText.Length - caret);
        // Worked example: "hello world", caret 6, selection 5, paste "there" gives "hello there"
        // with the caret at 11.
        string text = fullText[..caret] + paste + fullText[(caret + selected)..];
        return (text, caret + paste.Length);
    }
}

/// <summary>
/// The gentle-card streak: at most one card per app per hour is shown;
/// any further card inside that hour collapses.
/// </summary>
public sealed class GentleCardStreak
{
    private static readonly TimeSpan Window = TimeSpan.FromHours(1);
    private readonly Dictionary<int, DateTime> _shownAt = new();

    /// <summary>
    /// Returns true to collapse; a false answer also records now as the shown time, so the hour
    /// runs from the last card actually shown.
    /// </summary>
    public bool ShouldCollapse(int pid, DateTime now)
    {
        // Collapsed cards do not refresh the stored time, so the hour never extends past the first
        // shown card.
        if (_shownAt.TryGetValue(pid, out var shown)
            && now - shown < Window)
        {
            return true;
        }

        _shownAt[pid] = now;
        return false;
    }

    /// <summary>
    /// A card that was used resets the app's streak.
    /// </summary>
    public void CardUsed(int pid) => _shownAt.Remove(pid);
}

/// <summary>
/// An app demoted to the short poll cap stays demoted for one hour.
/// </summary>
public sealed class AppDemotions
{
    private static readonly TimeSpan Window = TimeSpan.FromHours(1);
    private readonly Dictionary<int, DateTime> _demotedAt = new();

    public bool IsDemoted(int pid, DateTime now)
    {
        // An unknown pid counts as not demoted.
        if (!_demotedAt.TryGetValue(pid, out var when))
        {
            return false;
        }
        // Expiry is checked lazily here; an entry at exactly one hour still counts as demoted.
        if (now - when > Window)
        {
            _demotedAt.Remove(pid);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Demoting again restarts the hour from now.
    /// </summary>
    public void Demote(int pid, DateTime now) => _demotedAt[pid] = now;

    /// <summary>
    /// Lifts a demotion. Returns whether a demotion was actually lifted.
    /// </summary>
    public bool Lift(int pid) => _demotedAt.Remove(pid);
}
