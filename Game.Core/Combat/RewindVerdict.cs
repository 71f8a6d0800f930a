namespace Game.Core.Combat;

/// <summary>What became of a blow the server was asked to rewind and believe.</summary>
public enum RewindVerdict
{
    /// <summary>The attacker's own account stood.</summary>
    Accepted,

    /// <summary>The claim was pulled back within what the server allows.</summary>
    Clamped,

    /// <summary>The claim did not hold up.</summary>
    Forged,
}
