/*
 * Comparison result for an item; Unchanged is zero, the default value.
 */
namespace AIFileAssistant.Core.Models;

public enum DiffType
{
    Unchanged = 0,
    Added,
    Removed,
    Modified,
}
