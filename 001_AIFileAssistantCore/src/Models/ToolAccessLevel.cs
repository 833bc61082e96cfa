/*
 * Whether a tool is free or premium, and its grouping category.
 */
namespace AIFileAssistant.Core.Models;

public enum ToolAccessLevel
{
    Free = 0,
    Premium,
}

public enum ToolCategory
{
    Documents = 0,
    Enhancement,
    Organization,
    Conversion,
}
