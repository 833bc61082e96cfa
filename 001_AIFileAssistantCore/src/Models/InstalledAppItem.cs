/*
 * Immutable value record describing one installed application; Residuals is optional and stays
 * null unless a caller passes it.
 */
namespace AIFileAssistant.Core.Models;

public record InstalledAppItem(
    string Id,
    string DisplayName,
    string DisplayVersion,
    string Publisher,
    string InstallLocation,
    string UninstallString,
    long EstimatedSizeBytes,
    string IconLocation,
    DateTime? InstallDate,
    System.Collections.Generic.IReadOnlyList<AppResidualItem>? Residuals = null
);
