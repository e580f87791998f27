/*
 * Turns a C2PA JSON report into an inspection result. Each manifest becomes manifest info plus
 * timeline entries for its actions and signature. Manifests are then walked parents-first from the
 * active manifest, so ingredient manifests come before the manifests that used them, and the
 * entries are numbered in that order. Validation codes from two report sections are merged without
 * repeated codes, and a trust summary is picked from them. Lookups go through GetString, GetObject
 * and GetArray, which return null instead of throwing when a property is absent or holds another
 * JSON kind.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace C2paHistory.Core;

/// <summary>
/// Parse reads no instance fields and every helper is static, so one instance can be reused for
/// many reports.
/// </summary>
public sealed class C2paReportParser
{
    /// <summary>
    /// Throws if rawReport is not valid JSON or has no non-empty manifests object; filePath is only
    /// turned into a full path, never opened.
    /// </summary>
    public C2paInspectionResult Parse(string filePath, string rawReport)
    {
        // JsonElement values become unusable once the document is disposed at the end of the
        // method, so everything kept is copied out first as strings, dates or serialized JSON.
        using var document = JsonDocument.Parse(rawReport);
        var root = document.RootElement;

        var manifests = GetObject(root, "manifests");
        // A manifests property that is missing, is not an object, or is an empty object counts as
        // having no manifest store.
        if (manifests is null || !manifests.Value.EnumerateObject().Any())
        {
            throw new InvalidDataException(AppText.Get("Parser.MissingManifestStore"));
        }

        var parsedManifests = new List<ParsedManifest>();
        var manifestOrder = 0;
        // manifestOrder records each manifest's position in the JSON object, starting at 0.
        foreach (var manifestProperty in manifests.Value.EnumerateObject())
        {
            parsedManifests.Add(ParseManifest(manifestProperty.Name, manifestProperty.Value, manifestOrder++));
        }

        // ToDictionary throws if two manifests end up with the same label; each label comes from
        // the manifest's own label property, falling back to its key.
        var manifestMap = parsedManifests.ToDictionary(manifest => manifest.Info.Label, StringComparer.Ordinal);
        var activeLabel = GetString(root, "active_manifest");
        var orderedEvents = new List<C2paTimelineEntry>();
        var visited = new HashSet<string>(StringComparer.Ordinal);

        // Depth-first post-order walk: parents are visited before a manifest's own events are
        // appended. For active A whose ingredient is B, whose ingredient is C, events come out C,
        // B, A. Unknown and already visited labels are skipped, which also stops cycles.
        void Visit(string label)
        {
            if (!manifestMap.TryGetValue(label, out var parsedManifest) || !visited.Add(label))
            {
                return;
            }

            foreach (var parentLabel in parsedManifest.Info.ParentManifestLabels)
            {
                Visit(parentLabel);
            }

            orderedEvents.AddRange(parsedManifest.Events);
        }

        // A missing or blank active_manifest leaves all ordering to the JSON-order loop below.
        if (!string.IsNullOrWhiteSpace(activeLabel))
        {
            Visit(activeLabel);
        }

        // Manifests not reachable from the active one are still included, appended in JSON order
        // after the active chain.
        foreach (var parsedManifest in parsedManifests)
        {
            Visit(parsedManifest.Info.Label);
        }

        // Entries were created with Sequence 0; each is replaced by a copy numbered 1-based over
        // the final order.
        for (var index = 0; index < orderedEvents.Count; index++)
        {
            orderedEvents[index] = orderedEvents[index] with { Sequence = index + 1 };
        }

        var validationNotices = ParseValidationNotices(root);
        var trustSummary = GetTrustSummary(validationNotices);

        return new C2paInspectionResult(
            Path.GetFullPath(filePath),
            C2paInspectionStatus.CredentialFound,
            GetString(root, "validation_state"),
            trustSummary,
            parsedManifests.Select(manifest => manifest.Info).ToArray(),
            orderedEvents,
            validationNotices,
            rawReport,
            null);
    }

    /// <summary>
    /// Accepts two layouts: fields at the manifest level, or nested in a claim object, with the
    /// title as dc:title and the generator as claim_generator or claim_generator_info.
    /// </summary>
    private static ParsedManifest ParseManifest(string label, JsonElement manifest, int order)
    {
        // An assertion_store at the manifest level wins; otherwise it is looked up inside claim.
        var assertionStore = GetObject(manifest, "assertion_store") ?? (GetObject(manifest, "claim") is { } claim ? GetObject(claim, "assertion_store") : null);
        var title = GetString(manifest, "title");
        var manifestTitle = GetObject(manifest, "claim") is { } legacyClaim ? GetString(legacyClaim, "dc:title") ?? title : title;
        var format = GetString(manifest, "dc:format") ?? GetString(manifest, "format");
        // When a claim object exists, a manifest-level claim_generator is not consulted.
        var generator = GetObject(manifest, "claim") is { } generatorClaim
            ? GetString(generatorClaim, "claim_generator") ?? GetGeneratorName(generatorClaim)
            : GetString(manifest, "claim_generator");
        var signature = GetObject(manifest, "signature");
        var signatureInfo = GetObject(manifest, "signature_info");
        // The time is taken from signature, then from signature_info; if none is found or it fails
        // to parse, the result is null and no signature entry is added below.
        var signatureTime = ParseDateTime((signature is { } signatureElement ? GetString(signatureElement, "time") : null)
            ?? (signatureInfo is { } fallbackElement ? GetString(fallbackElement, "time") : null));
        // Unlike the time, the signer has no fallback: once a signature object exists,
        // signature_info is ignored even if signature has neither issuer nor common_name.
        var signer = signature is { } signerElement
            ? GetString(signerElement, "issuer") ?? GetString(signerElement, "common_name")
            : signatureInfo is { } fallbackSignerElement
                ? GetString(fallbackSignerElement, "issuer") ?? GetString(fallbackSignerElement, "common_name")
                : null;
        var parentManifestLabels = assertionStore is null
            ? Array.Empty<string>()
            : ParseParentManifestLabels(assertionStore.Value);

        // A blank title falls back to the manifest's key in the store.
        var manifestInfo = new C2paManifestInfo(
            order,
            GetString(manifest, "label") ?? label,
            string.IsNullOrWhiteSpace(manifestTitle) ? label : manifestTitle,
            format,
            generator,
            signer,
            signatureTime,
            parentManifestLabels);

        var events = new List<C2paTimelineEntry>();
        // Counts across all actions assertions of the manifest, so ActionOrder follows assertion
        // order, then array order.
        var manifestActionIndex = 0;

        if (assertionStore is not null)
        {
            foreach (var property in assertionStore.Value.EnumerateObject())
            {
                // A prefix match also accepts keys that extend the name, such as c2pa.actions.v2.
                if (!property.Name.StartsWith("c2pa.actions", StringComparison.Ordinal))
                {
                    continue;
                }

                // Assertions that are not objects with an actions array are skipped.
                var actionsElement = GetArray(property.Value, "actions");
                if (actionsElement is null)
                {
                    continue;
                }

                foreach (var actionElement in actionsElement.Value.EnumerateArray())
                {
                    var actionCode = GetString(actionElement, "action") ?? "c2pa.action.unknown";
                    // when is preferred over dateTime.
                    var actionTime = ParseDateTime(GetString(actionElement, "when") ?? GetString(actionElement, "dateTime"));
                    var actionSoftware = GetNamedValue(actionElement, "softwareAgent");
                    var digitalSourceType = GetString(actionElement, "digitalSourceType");

                    // Sequence stays 0 until Parse numbers all entries.
                    events.Add(new C2paTimelineEntry(
                        Sequence: 0,
                        ManifestOrder: order,
                        ActionOrder: manifestActionIndex++,
                        Kind: C2paTimelineEntryKind.Action,
                        ManifestLabel: manifestInfo.Label,
                        ManifestTitle: manifestInfo.Title ?? label,
                        ActionCode: actionCode,
                        DisplayAction: DescribeAction(actionCode, digitalSourceType),
                        When: actionTime,
                        TimeMeaning: actionTime is null ? AppText.Get("Parser.ActionTimeMissing") : AppText.Get("Parser.ActionTimeRecorded"),
                        SoftwareAgent: actionSoftware,
                        DigitalSourceType: DescribeDigitalSourceType(digitalSourceType),
                        SignedBy: null,
                        RawJson: FormatJson(actionElement)));
                }
            }
        }

        // The signature entry comes after the actions and takes the next ActionOrder: with three
        // actions numbered 0 to 2, it gets 3.
        if (signatureTime is not null)
        {
            // If the time came from signature_info, signature is null and the raw JSON is an empty
            // object.
            var signatureJson = signature is null ? "{}" : FormatJson(signature.Value);
            events.Add(new C2paTimelineEntry(
                0,
                order,
                manifestActionIndex,
                C2paTimelineEntryKind.Signature,
                manifestInfo.Label,
                manifestInfo.Title ?? label,
                "c2pa.signature",
                AppText.Get("Parser.SignatureAction"),
                signatureTime,
                AppText.Get("Parser.SignatureTimeMeaning"),
                manifestInfo.ClaimGenerator,
                null,
                signer,
                signatureJson));
        }

        return new ParsedManifest(manifestInfo, events);
    }

    /// <summary>
    /// Keeps ingredient assertion order and drops repeated labels; ingredients without an
    /// activeManifest object or a usable url are skipped.
    /// </summary>
    private static IReadOnlyList<string> ParseParentManifestLabels(JsonElement assertionStore)
    {
        var parents = new List<string>();
        foreach (var property in assertionStore.EnumerateObject())
        {
            if (!property.Name.StartsWith("c2pa.ingredient", StringComparison.Ordinal))
            {
                continue;
            }

            if (GetObject(property.Value, "activeManifest") is not { } activeManifest)
            {
                continue;
            }

            var url = GetString(activeManifest, "url");
            var parentLabel = ExtractManifestLabel(url);
            if (string.IsNullOrWhiteSpace(parentLabel) || parents.Contains(parentLabel, StringComparer.Ordinal))
            {
                continue;
            }

            parents.Add(parentLabel);
        }

        return parents;
    }

    /// <summary>
    /// Returns the path segment after the last /c2pa/, otherwise everything from the first urn:.
    /// Example: x/c2pa/urn:abc/y gives urn:abc.
    /// </summary>
    private static string? ExtractManifestLabel(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var c2paMarker = url.LastIndexOf("/c2pa/", StringComparison.Ordinal);
        if (c2paMarker >= 0)
        {
            var label = url[(c2paMarker + "/c2pa/".Length)..];
            var separator = label.IndexOf('/');
            return separator >= 0 ? label[..separator] : label;
        }

        var urnMarker = url.IndexOf("urn:", StringComparison.Ordinal);
        // A url with neither marker yields no label.
        return urnMarker >= 0 ? url[urnMarker..] : null;
    }

    /// <summary>
    /// Every validation_status entry is kept. Entries from the failure and then the informational
    /// groups of validation_results.activeManifest are added only if their code is not already
    /// present.
    /// </summary>
    private static IReadOnlyList<C2paValidationNotice> ParseValidationNotices(JsonElement root)
    {
        var notices = new List<C2paValidationNotice>();

        if (GetArray(root, "validation_status") is { } validationStatus)
        {
            foreach (var item in validationStatus.EnumerateArray())
            {
                notices.Add(new C2paValidationNotice(
                    GetString(item, "code") ?? "validation.status",
                    GetString(item, "explanation") ?? string.Empty,
                    "validation_status"));
            }
        }

        if (GetObject(root, "validation_results") is { } validationResults &&
            GetObject(validationResults, "activeManifest") is { } activeManifest)
        {
            foreach (var groupName in new[] { "failure", "informational" })
            {
                if (GetArray(activeManifest, groupName) is not { } group)
                {
                    continue;
                }

                foreach (var item in group.EnumerateArray())
                {
                    var code = GetString(item, "code") ?? "validation.result";
                    // The check covers notices from both sections, so a code already listed under
                    // validation_status is not added again.
                    if (notices.Any(notice => notice.Code == code))
                    {
                        continue;
                    }

                    notices.Add(new C2paValidationNotice(
                        code,
                        GetString(item, "explanation") ?? string.Empty,
                        groupName));
                }
            }
        }

        return notices;
    }

    /// <summary>
    /// Codes are matched as substrings in order: any untrusted match wins over a trusted one, and
    /// no match gives the unknown text.
    /// </summary>
    private static string GetTrustSummary(IReadOnlyList<C2paValidationNotice> notices)
    {
        if (notices.Any(notice => notice.Code.Contains("signingCredential.untrusted", StringComparison.Ordinal) ||
                                  notice.Code.Contains("untrusted_issuer", StringComparison.Ordinal)))
        {
            return AppText.Get("Parser.SignerUntrusted");
        }

        if (notices.Any(notice => notice.Code.Contains("signingCredential.trusted", StringComparison.Ordinal)))
        {
            return AppText.Get("Parser.SignerTrusted");
        }

        return AppText.Get("Parser.SignerUnknown");
    }

    /// <summary>
    /// Known action codes map to display text; any other code is shown as it stands.
    /// </summary>
    private static string DescribeAction(string actionCode, string? sourceType)
    {
        var summary = actionCode switch
        {
            "c2pa.created" => AppText.Get("Parser.ActionCreated"),
            "c2pa.opened" => AppText.Get("Parser.ActionOpened"),
            "c2pa.cropped" => AppText.Get("Parser.ActionCropped"),
            "c2pa.resized" => AppText.Get("Parser.ActionResized"),
            "c2pa.colorAdjusted" => AppText.Get("Parser.ActionColorAdjusted"),
            "c2pa.filtered" => AppText.Get("Parser.ActionFiltered"),
            "c2pa.drawing" => AppText.Get("Parser.ActionDrawing"),
            "c2pa.placed" => AppText.Get("Parser.ActionPlaced"),
            "c2pa.published" => AppText.Get("Parser.ActionPublished"),
            "c2pa.saved" => AppText.Get("Parser.ActionSaved"),
            "c2pa.edited" => AppText.Get("Parser.ActionEdited"),
            "c2pa.transcoded" => AppText.Get("Parser.ActionTranscoded"),
            "c2pa.repackaged" => AppText.Get("Parser.ActionRepackaged"),
            _ => actionCode
        };

        // Case is ignored, so compositeWithTrainedAlgorithmicMedia also ends with this suffix and
        // turns a created action into the AI-generated text.
        if (actionCode == "c2pa.created" &&
            sourceType?.EndsWith("trainedAlgorithmicMedia", StringComparison.OrdinalIgnoreCase) == true)
        {
            return AppText.Get("Parser.ActionAiGenerated");
        }

        return summary;
    }

    private static string? DescribeDigitalSourceType(string? sourceType)
    {
        if (string.IsNullOrWhiteSpace(sourceType))
        {
            return null;
        }

        // With no slash, LastIndexOf gives -1 and the whole string is kept; a/b/digitalArt gives
        // digitalArt, and unknown suffixes are returned as they stand.
        var suffix = sourceType[(sourceType.LastIndexOf('/') + 1)..];
        return suffix switch
        {
            "digitalCapture" => AppText.Get("Parser.SourceDigitalCapture"),
            "trainedAlgorithmicMedia" => AppText.Get("Parser.SourceTrainedAlgorithmicMedia"),
            "compositeWithTrainedAlgorithmicMedia" => AppText.Get("Parser.SourceCompositeWithTrainedAlgorithmicMedia"),
            "algorithmicMedia" => AppText.Get("Parser.SourceAlgorithmicMedia"),
            "digitalArt" => AppText.Get("Parser.SourceDigitalArt"),
            _ => suffix
        };
    }

    /// <summary>
    /// claim_generator_info may be one object, read as name and version, or an array whose names
    /// are joined with spaces; an empty array yields an empty string, not null.
    /// </summary>
    private static string? GetGeneratorName(JsonElement claim)
    {
        if (GetObject(claim, "claim_generator_info") is not null)
        {
            return GetNamedValue(claim, "claim_generator_info");
        }

        if (GetArray(claim, "claim_generator_info") is not { } generatorInfo)
        {
            return null;
        }

        var names = generatorInfo.EnumerateArray()
            .Select(generator => GetString(generator, "name"))
            .Where(name => !string.IsNullOrWhiteSpace(name));

        return string.Join(" ", names);
    }

    /// <summary>
    /// A string value is returned as it stands. An object gives its name and version joined by a
    /// space with blank parts skipped, so an object with neither gives an empty string. Any other
    /// kind gives null.
    /// </summary>
    private static string? GetNamedValue(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var name = GetString(value, "name");
        var version = GetString(value, "version");
        return string.Join(" ", new[] { name, version }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Indented output keeps the raw JSON readable when shown per entry.
    /// </summary>
    private static string FormatJson(JsonElement element)
    {
        return JsonSerializer.Serialize(element, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Null or unparsable input gives null; AssumeUniversal reads times without an offset as UTC.
    /// </summary>
    private static DateTimeOffset? ParseDateTime(string? value)
    {
        return DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Returns null when the parent is not an object, the property is absent, or its value is not a
    /// string, so numbers are never converted.
    /// </summary>
    private static string? GetString(JsonElement parent, string propertyName)
    {
        return parent.ValueKind == JsonValueKind.Object &&
               parent.TryGetProperty(propertyName, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Same checks as GetString, but only object values are returned.
    /// </summary>
    private static JsonElement? GetObject(JsonElement parent, string propertyName)
    {
        return parent.ValueKind == JsonValueKind.Object &&
               parent.TryGetProperty(propertyName, out var value) &&
               value.ValueKind == JsonValueKind.Object
            ? value
            : null;
    }

    /// <summary>
    /// Same checks as GetString, but only array values are returned.
    /// </summary>
    private static JsonElement? GetArray(JsonElement parent, string propertyName)
    {
        return parent.ValueKind == JsonValueKind.Object &&
               parent.TryGetProperty(propertyName, out var value) &&
               value.ValueKind == JsonValueKind.Array
            ? value
            : null;
    }

    /// <summary>
    /// Holds a manifest's info and its unnumbered entries until Parse puts them in order.
    /// </summary>
    private sealed record ParsedManifest(C2paManifestInfo Info, IReadOnlyList<C2paTimelineEntry> Events);
}
