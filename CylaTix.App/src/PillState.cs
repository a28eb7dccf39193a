namespace CylaTix.App;

/// <summary>What the pill shows when no notice or card is up: a resting dot, the live level
/// bars, or the ellipsis while a dictation is decoded and pasted.</summary>
public enum PillState { Idle, Recording, Processing }
