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
}
