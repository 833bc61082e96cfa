/*
 * Checks the tool catalogue: case-insensitive lookup by id, unique ids, every tool in the ready
 * state with an empty badge, and each category owning at least one tool with its own title,
 * subtitle and icon key.
 */
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Tests;

public class ToolCatalogTests
{
    [Fact]
    public void FindById_IgnoresCase_AndGivesNullForUnknownId()
    {
        Assert.Equal("batch-rename", ToolDefinition.FindById("BATCH-Rename")!.Id);
        Assert.Null(ToolDefinition.FindById("no-such-tool"));
    }

    [Fact]
    public void Catalogue_IdsAreUnique_AllReady_AndEveryCategoryIsNamed()
    {
        // Ids are compared in lower case, matching the case-insensitive lookup, so two ids
        // differing only in case would count as duplicates.
        Assert.Equal(ToolDefinition.AllTools.Count, ToolDefinition.AllTools.Select(t => t.Id.ToLowerInvariant()).Distinct().Count());
        Assert.Equal(ToolDefinition.AllTools.Count, ToolDefinition.ReadyCount);
        Assert.All(ToolDefinition.AllTools, t => Assert.Equal("", t.StateBadge));
        // A copy set to Planned must show the under-construction badge, so the badge really
        // depends on State.
        Assert.Equal("建设中", (ToolDefinition.AllTools[0] with { State = ImplementationState.Planned }).StateBadge);
        foreach (var category in Enum.GetValues<ToolCategory>())
        {
            Assert.Contains(ToolDefinition.AllTools, t => t.Category == category);
            // Comparing against the generic title and icon key checks that no category falls back
            // to the shared defaults.
            Assert.NotEqual("通用", category.GetTitle());
            Assert.NotEqual("", category.GetSubtitle());
            Assert.NotEqual("ToolIcon", category.GetIconKey());
        }
    }
}
