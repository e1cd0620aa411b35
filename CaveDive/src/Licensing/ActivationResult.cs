namespace CaveDive.Licensing;

/// <summary>What came of activating a key, and what to tell the player.</summary>
public readonly record struct ActivationResult(bool Ok, string Message);
