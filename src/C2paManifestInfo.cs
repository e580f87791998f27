/*
 * Immutable record of one manifest: its order, optional descriptive and signature fields, and
 * parent manifest labels.
 */
namespace C2paHistory.Core;

public sealed record C2paManifestInfo(
    int Order,
    string? Label,
    string? Title,
    string? Format,
    string? ClaimGenerator,
    string? SignatureIssuer,
    DateTimeOffset? SignatureTime,
    IReadOnlyList<string> ParentManifestLabels);
