namespace AIFileAssistant.Core.Models;

/// <summary>
/// Ready is the zero default.
/// </summary>
public enum ImplementationState
{
    Ready = 0,
    Planned,
}
