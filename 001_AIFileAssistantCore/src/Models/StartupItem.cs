/*
 * Immutable record of one startup entry: command, target, type and enabled state.
 */
namespace AIFileAssistant.Core.Models;

public record StartupItem(
    string Id,
    string Name,
    string Command,
    string TargetPath,
    StartupItemType Type,
    bool IsEnabled,
    string Publisher
);
