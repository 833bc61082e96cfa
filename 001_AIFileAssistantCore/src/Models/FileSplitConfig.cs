namespace AIFileAssistant.Core.Models;

/// <summary>
/// Configuration for a file split operation.
/// </summary>
public record FileSplitConfig(
    string SourceFilePath,
    string OutputDirectory,
    long ChunkSizeBytes,
    int PartCount = 0);
