namespace AIFileAssistant.Core.Models;

/// <summary>
/// Kind of leftover item grouped under an installed/uninstalled app card from the Installed Apps tool.
/// </summary>
public enum AppResidualType
{
    /// <summary>
    /// Leftover item kinds, from the executable to shortcuts.
    /// </summary>
    MainExecutable,
    AppDataLocal,
    AppDataRoaming,
    ProgramData,
    RegistryKey,
    StartMenuShortcut,
}
