/*
 * Immutable record of four boolean file-explorer display settings, compared by value.
 */
namespace AIFileAssistant.Core.Models;

public record ExplorerTweaksState(
    bool ShowHiddenFiles,
    bool ShowFileExtensions,
    bool ShowFullPathInTitle,
    bool ClassicContextMenuWin11
);
