using System.Text.Json.Serialization;

namespace AIFileAssistant.Core.Models;

// ── File-Split Tool Models ─────────────────────────────────────────────────────

/// <summary>Metadata about a single split part.</summary>
public record SplitPartInfo(
    int PartIndex,
    int TotalParts,
    string PartFilePath,
    long PartSizeBytes,
    string ChecksumSha256);

// ── Text-Diff Tool Models ──────────────────────────────────────────────────────

/// <summary>A single line in a text diff.</summary>
public record TextDiffLine(
    int? LineNumberOriginal,
    int? LineNumberModified,
    DiffType Type,
    string OriginalText,
    string ModifiedText);

// ── Duplicate-Finder Tool Models ───────────────────────────────────────────────

/// <summary>A group of files with identical content.</summary>
public record DuplicateGroup(
    long FileSizeBytes,
    string HashSha256,
    IReadOnlyList<string> FilePaths);
