namespace AIFileAssistant.Core.Models;

/// <summary>
/// Rename strategy applied to a batch of files.
/// </summary>
public enum BatchRenameMode
{
    Sequence = 0,
    PrefixSuffix,
    FindReplace,
    RegexPattern,
    ChangeExtension,
}
