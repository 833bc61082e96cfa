/*
 * Where a startup entry is registered: registry, startup folder or scheduled task.
 */
namespace AIFileAssistant.Core.Models;

public enum StartupItemType
{
    RegistryCurrentUser = 0,
    RegistryLocalMachine,
    UserStartupFolder,
    CommonStartupFolder,
    ScheduledTask,
}
