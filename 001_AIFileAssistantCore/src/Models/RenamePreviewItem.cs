namespace AIFileAssistant.Core.Models;

/// <summary>
/// Represents a single item in a rename preview operation.
/// </summary>
/// <param name="OriginalPath">The full original path of the file.</param>
/// <param name="OriginalName">The original file name.</param>
/// <param name="NewName">The proposed new name.</param>
/// <param name="TargetPath">The full target path after rename.</param>
/// <param name="HasConflict">Whether the target name would create a conflict.</param>
/// <param name="ConflictReason">Description of the conflict, if any.</param>
public record RenamePreviewItem(
    string OriginalPath,
    string OriginalName,
    string NewName,
    string TargetPath,
    bool HasConflict,
    string ConflictReason = "");
