namespace CylaTix.Core;

/// <summary>
/// F13 is offered beside the right-hand modifiers as a key used by no common shortcut.
/// </summary>
public enum HotkeyChoice
{
    RightCtrl,
    RightAlt,
    F13
}

/// <summary>
/// What a press of the dictation key does. Hold is the classic push-to-talk
/// (hold the key, release to transcribe). Toggle is press-to-start,
/// press-again-to-finish.
/// </summary>
public enum DictationTrigger
{
    /// <summary>
    /// Hold finishes on key release and Toggle on a second press, so only Toggle needs a second key
    /// event to end.
    /// </summary>
    Hold,
    Toggle
}

/// <summary>
/// The outcome of verifying whether a paste landed in the target.
/// </summary>
public enum PasteVerdict
{
    /// <summary>The paste verifiably landed.</summary>
    Confirmed,
    /// <summary>The paste verifiably did not land.</summary>
    Failed,
    /// <summary>Nothing provable either way.</summary>
    Unverifiable
}

/// <summary>
/// The kind of recovery card shown after a paste attempt.
/// </summary>
public enum RecoveryCardClass
{
    /// <summary>A verified paste failure.</summary>
    ProvableFailure,
    /// <summary>No verified paste failure; the card only offers recovery.</summary>
    Gentle
}
