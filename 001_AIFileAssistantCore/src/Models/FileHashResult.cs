namespace AIFileAssistant.Core.Models;

/// <summary>
/// Represents the result of a file hash computation operation.
/// </summary>
public record FileHashResult(
    string FilePath,
    string FileName,
    long FileSizeBytes,
    HashAlgorithmType Algorithm,
    string HashString,
    long ElapsedMilliseconds);
