/*
 * Records holding the outcome of inspecting one file: status, manifests, an ordered action
 * timeline, validation notices and the raw report. Their display-only properties fall back to
 * localized text through AppText when data is missing, and are excluded from JSON.
 */
using System.Text.Json.Serialization;

namespace C2paHistory.Core;

public sealed record C2paTimelineEntry(
    int Sequence,
    int ManifestOrder,
    int ActionOrder,
    C2paTimelineEntryKind Kind,
    string? ManifestLabel,
    string? ManifestTitle,
    string? ActionCode,
    string? DisplayAction,
    DateTimeOffset? When,
    string? TimeMeaning,
    string? SoftwareAgent,
    string? DigitalSourceType,
    string? SignedBy,
    string? RawJson)
{
    /// <summary>
    /// Converts to the machine's local zone, so the same entry can render differently elsewhere;
    /// only When itself is serialized.
    /// </summary>
    [JsonIgnore]
    public string DisplayWhen
        => When?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") ?? AppText.Get("Timeline.TimeMissing");

    [JsonIgnore]
    public string DisplaySoftware
        => string.IsNullOrWhiteSpace(SoftwareAgent) ? AppText.Get("Timeline.SoftwareMissing") : SoftwareAgent;

    /// <summary>
    /// An empty string, not a placeholder, when no source type is known.
    /// </summary>
    [JsonIgnore]
    public string DisplaySourceType
        => string.IsNullOrWhiteSpace(DigitalSourceType) ? string.Empty : AppText.Format("Timeline.SourceType", DigitalSourceType);
}

public sealed record C2paInspectionResult(
    string FilePath,
    C2paInspectionStatus Status,
    string ValidationState,
    string TrustSummary,
    IReadOnlyList<C2paManifestInfo> Manifests,
    IReadOnlyList<C2paTimelineEntry> Timeline,
    IReadOnlyList<C2paValidationNotice> ValidationNotices,
    string? RawReport,
    string? ErrorMessage)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it is set through an object initializer
    /// or a with-expression.
    /// </summary>
    public C2paFileEvidence? FileEvidence { get; init; }

    /// <summary>
    /// Any status other than CredentialFound, including failures, gives false.
    /// </summary>
    [JsonIgnore]
    public bool HasCredential => Status == C2paInspectionStatus.CredentialFound;
}

public static class C2paInterpretation
{
    /// <summary>
    /// Looked up again on every read, not cached.
    /// </summary>
    public static string Guidance => AppText.Get("Interpretation.Guidance");
    public static string FileEvidenceGuidance => AppText.Get("Interpretation.FileEvidenceGuidance");
}
