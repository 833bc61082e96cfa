namespace AIFileAssistant.Core.Services;

/// <summary>Outcome of a premium-tool entry check.</summary>
public enum QuotaDecision
{
    /// <summary>
    /// Zero default means no restriction.
    /// </summary>
    Unrestricted = 0,
    Reserved,
    Blocked,
}

/// <summary>
/// How redacted areas are masked.
/// </summary>
public enum RedactionStyle
{
    Mosaic = 0,
    Blur,
    Solid,
}

/// <summary>
/// Zero default stacks images vertically.
/// </summary>
public enum StitchDirection
{
    Vertical = 0,
    Horizontal,
}
