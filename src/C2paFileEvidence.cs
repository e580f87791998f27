/*
 * Immutable record of one file's evidence: filesystem facts, detected format, optional hash, and
 * embedded metadata with its warnings.
 */
namespace C2paHistory.Core;

public sealed record C2paFileEvidence(
    string FileName,
    string Extension,
    long SizeBytes,
    DateTimeOffset FileSystemCreatedUtc,
    DateTimeOffset FileSystemModifiedUtc,
    string DetectedFormat,
    string DetectedMimeType,
    string? Sha256,
    string MetadataReadStatus,
    IReadOnlyList<FileMetadataTag> EmbeddedMetadata,
    IReadOnlyList<string> MetadataWarnings,
    int OmittedMetadataTagCount,
    bool ChangedDuringRead)
{
    /// <summary>
    /// Recomputed on each read: a null Sha256 gives NotComputed, and any other value gives
    /// Computed.
    /// </summary>
    public string Sha256Status =>
        Sha256 is null ? "NotComputed" : "Computed";
}
