/*
 * Exercises C2paReportParser on inline JSON reports. The tests cover manifest fields, parent
 * links, timeline order and wording, source-type descriptions, notice de-duplication, trust
 * summaries, display texts, file evidence and JSON serialization. Every report is parsed under the
 * fixed file name photo.jpg. ParseManifest wraps a manifest body as the only manifest, urn:m,
 * which is also the active manifest. The tests share no state.
 */
using System.Text.Json;

namespace C2paHistory.Core.Tests;

public class C2paReportParserTests
{
    /// <summary>
    /// The parent uses top-level title, format, claim_generator and signature_info fields. The
    /// child uses a claim object with dc:title, a signature object, and an ingredient URL that
    /// points at urn:parent. Both layouts must be read.
    /// </summary>
    private const string ParentAndChild = """
        {
          "active_manifest": "urn:child",
          "validation_state": "Valid",
          "manifests": {
            "urn:parent": {
              "title": "parent.jpg", "format": "image/jpeg", "claim_generator": "Camera 1.0",
              "signature_info": { "issuer": "Parent CA", "time": "2024-01-02T03:04:05Z" }
            },
            "urn:child": {
              "claim": { "dc:title": "child.jpg", "claim_generator": "Editor/2" },
              "assertion_store": { "c2pa.ingredient.v3": { "activeManifest": { "url": "self#jumbf=/c2pa/urn:parent" } } },
              "signature": { "issuer": "Child CA", "time": "2024-02-03T04:05:06+01:00" }
            }
          }
        }
        """;

    /// <summary>
    /// Test 112 expects the relative name photo.jpg to come back as a full path against the current
    /// directory.
    /// </summary>
    private static C2paInspectionResult Parse(string report) => new C2paReportParser().Parse("photo.jpg", report);

    /// <summary>
    /// With $$, single braces stay literal JSON and only {{body}} is interpolated.
    /// </summary>
    private static C2paInspectionResult ParseManifest(string body) =>
        Parse($$"""{ "active_manifest": "urn:m", "manifests": { "urn:m": { {{body}} } } }""");

    [Fact]
    public void Parse_ReadsEachManifestInReportOrder()
    {
        var result = Parse(ParentAndChild);

        Assert.Equal(Path.GetFullPath("photo.jpg"), result.FilePath);
        Assert.Equal(C2paInspectionStatus.CredentialFound, result.Status);
        Assert.Equal("Valid", result.ValidationState);
        // Assert.Same requires the result to hold the exact report string instance that was passed
        // in.
        Assert.Same(ParentAndChild, result.RawReport);
        var parent = result.Manifests[0];
        // Order follows the key order in the report, so the parent listed first gets Order 0.
        Assert.Equal((0, "urn:parent", "parent.jpg", "image/jpeg", "Camera 1.0", "Parent CA"),
            (parent.Order, parent.Label, parent.Title, parent.Format, parent.ClaimGenerator, parent.SignatureIssuer));
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero), parent.SignatureTime);
        Assert.Empty(parent.ParentManifestLabels);
        var child = result.Manifests[1];
        Assert.Equal((1, "urn:child", "child.jpg", "Editor/2", "Child CA"),
            (child.Order, child.Label, child.Title, child.ClaimGenerator, child.SignatureIssuer));
        // DateTimeOffset equality compares instants, so this passes for any value equal to
        // 03:05:06 UTC; the stored offset itself is not checked.
        Assert.Equal(new DateTimeOffset(2024, 2, 3, 4, 5, 6, TimeSpan.FromHours(1)), child.SignatureTime);
        Assert.Equal(new[] { "urn:parent" }, child.ParentManifestLabels);
    }

    /// <summary>
    /// An empty report and an empty manifests object must both fail with the same message.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("""{ "manifests": {} }""")]
    public void Parse_ReportWithoutManifests_Throws(string report)
    {
        var error = Assert.Throws<InvalidDataException>(() => Parse(report));
        Assert.Equal("The report holds no C2PA manifests.", error.Message);
    }

    /// <summary>
    /// An object gives "name version", as in "Tool 1.2". An array joins its names with spaces and
    /// skips the blank name, so A, " ", B gives "A B".
    /// </summary>
    [Theory]
    [InlineData("""{ "claim_generator_info": { "name": "Tool", "version": "1.2" } }""", "Tool 1.2")]
    [InlineData("""{ "claim_generator_info": [ { "name": "A" }, { "name": " " }, { "name": "B" } ] }""", "A B")]
    public void Parse_ReadsClaimGeneratorInfo(string claim, string expected)
    {
        Assert.Equal(expected, ParseManifest($"\"claim\": {claim}").Manifests[0].ClaimGenerator);
    }

    /// <summary>
    /// When both blocks are present, the common_name in signature is preferred over the issuer in
    /// signature_info.
    /// </summary>
    [Fact]
    public void Parse_SignatureObjectWinsOverSignatureInfo()
    {
        var manifest = ParseManifest("""
            "signature": { "common_name": "Signature CN" },
            "signature_info": { "issuer": "Info CA", "time": "2024-01-01T00:00:00Z" }
            """).Manifests[0];

        Assert.Equal("Signature CN", manifest.SignatureIssuer);
    }

    /// <summary>
    /// The two URLs for urn:a, one with an assertion path after the label, count once. An https URL
    /// still yields urn:b, and the empty URL yields nothing.
    /// </summary>
    [Fact]
    public void Parse_ReadsEachParentLabelOnce()
    {
        var manifest = ParseManifest("""
            "assertion_store": {
              "c2pa.ingredient": { "activeManifest": { "url": "self#jumbf=/c2pa/urn:a/c2pa.assertions/c2pa.hash" } },
              "c2pa.ingredient.v2": { "activeManifest": { "url": "self#jumbf=/c2pa/urn:a" } },
              "c2pa.ingredient.v3": { "activeManifest": { "url": "https://example.com/urn:b" } },
              "c2pa.ingredient.v4": { "activeManifest": { "url": "" } }
            }
            """).Manifests[0];

        Assert.Equal(new[] { "urn:a", "urn:b" }, manifest.ParentManifestLabels);
    }

    /// <summary>
    /// The parent's ingredient points back at the child, forming a cycle, and urn:orphan is linked
    /// to nothing. The expected timeline still lists each manifest once: the ancestor first, then
    /// the active child, then the unlinked orphan.
    /// </summary>
    [Fact]
    public void Parse_BuildsTimelineFromOldestAncestorToActiveManifest()
    {
        var result = Parse("""
            {
              "active_manifest": "urn:child",
              "manifests": {
                "urn:orphan": { "signature_info": { "time": "2024-03-01T00:00:00Z" } },
                "urn:child": {
                  "assertion_store": {
                    "c2pa.ingredient.v3": { "activeManifest": { "url": "self#jumbf=/c2pa/urn:parent" } },
                    "c2pa.actions": { "actions": [ { "action": "c2pa.cropped", "softwareAgent": { "name": "Editor", "version": "2.0" } } ] },
                    "c2pa.actions.v2": { "actions": [ { "softwareAgent": "Script" }, { "action": "com.example.custom" } ] }
                  },
                  "signature": { "issuer": "Child CA", "time": "2024-02-01T00:00:00Z" }
                },
                "urn:parent": {
                  "assertion_store": {
                    "c2pa.ingredient": { "activeManifest": { "url": "self#jumbf=/c2pa/urn:child" } },
                    "c2pa.actions.v2": { "actions": [ { "action": "c2pa.created", "when": "2024-01-01T00:00:00Z",
                      "digitalSourceType": "http://cv.iptc.org/newscodes/digitalsourcetype/trainedAlgorithmicMedia" } ] }
                  }
                }
              }
            }
            """);

        // Rows read "sequence label actionOrder code|display|software|source|signer". Sequence
        // starts at 1 and runs across manifests, while ActionOrder restarts at 0 in each manifest.
        // The child's actions from c2pa.actions come before those from c2pa.actions.v2. The
        // child's signature row takes the next order, 3. An action with no code becomes
        // c2pa.action.unknown, and an unknown code is displayed as itself. The parent has no
        // signature, so it gets no Signed row.
        Assert.Equal(new[]
        {
            "1 urn:parent 0 c2pa.created|Generated by AI||AI-generated media|",
            "2 urn:child 0 c2pa.cropped|Cropped|Editor 2.0||",
            "3 urn:child 1 c2pa.action.unknown|c2pa.action.unknown|Script||",
            "4 urn:child 2 com.example.custom|com.example.custom|||",
            "5 urn:child 3 c2pa.signature|Signed|||Child CA",
            "6 urn:orphan 0 c2pa.signature|Signed|||",
        }, result.Timeline.Select(entry =>
            $"{entry.Sequence} {entry.ManifestLabel} {entry.ActionOrder} {entry.ActionCode}|{entry.DisplayAction}|" +
            $"{entry.SoftwareAgent}|{entry.DigitalSourceType}|{entry.SignedBy}"));
        // Index 4 is the child's signature row, sequence 5.
        Assert.Equal(C2paTimelineEntryKind.Signature, result.Timeline[4].Kind);
        Assert.Equal("Time the manifest was signed.", result.Timeline[4].TimeMeaning);
    }

    /// <summary>
    /// A source type may be a full IPTC URL or a bare name. An unknown URL is described by its last
    /// segment, newKind, and the action stays Created.
    /// </summary>
    [Theory]
    [InlineData("http://cv.iptc.org/newscodes/digitalsourcetype/digitalCapture", "Created", "Digital capture")]
    [InlineData("compositeWithTrainedAlgorithmicMedia", "Generated by AI", "Composite with AI-generated media")]
    [InlineData("http://example.com/newKind", "Created", "newKind")]
    public void Parse_DescribesCreationBySourceType(string sourceType, string action, string source)
    {
        // The manifest has one action and no signature, so Single requires exactly one timeline
        // entry.
        var entry = ParseManifest($$"""
            "assertion_store": { "c2pa.actions": { "actions": [ { "action": "c2pa.created", "digitalSourceType": "{{sourceType}}" } ] } }
            """).Timeline.Single();

        Assert.Equal((action, source), (entry.DisplayAction, entry.DigitalSourceType));
    }

    /// <summary>
    /// signingCredential.untrusted appears in validation_status and again in failure, but it is
    /// kept once, with its first source. The empty notice becomes validation.status with an empty
    /// explanation, which is why its row has two spaces. The failure codes are expected before the
    /// informational ones, although the JSON lists informational first.
    /// </summary>
    [Fact]
    public void Parse_ListsValidationNoticesOncePerCode()
    {
        var result = Parse("""
            {
              "manifests": { "urn:m": {} },
              "validation_status": [ { "code": "signingCredential.untrusted", "explanation": "Not on a trust list" }, {} ],
              "validation_results": { "activeManifest": {
                "informational": [ { "code": "timeStamp.untrusted" } ],
                "failure": [ { "code": "signingCredential.untrusted" }, { "code": "signingCredential.trusted" } ]
              } }
            }
            """);

        Assert.Equal(new[]
        {
            "signingCredential.untrusted Not on a trust list validation_status",
            "validation.status  validation_status",
            "signingCredential.trusted  failure",
            "timeStamp.untrusted  informational",
        }, result.ValidationNotices.Select(notice => $"{notice.Code} {notice.Explanation} {notice.Source}"));
        // An untrusted code gives the untrusted summary even though a signingCredential.trusted
        // code is also present.
        Assert.Equal("The signer is not trusted.", result.TrustSummary);
    }

    /// <summary>
    /// Trust words are matched inside longer codes, such as a prefixed code or untrusted_issuer. A
    /// code without them gives the unknown summary.
    /// </summary>
    [Theory]
    [InlineData("prefix.signingCredential.trusted", "The signer is trusted.")]
    [InlineData("general.untrusted_issuer", "The signer is not trusted.")]
    [InlineData("claimSignature.validated", "The signer's trust is unknown.")]
    public void Parse_SummarizesTrust(string code, string expected)
    {
        var result = Parse($$"""{ "manifests": { "urn:m": {} }, "validation_status": [ { "code": "{{code}}" } ] }""");

        Assert.Equal(expected, result.TrustSummary);
    }

    [Fact]
    public void TimelineEntry_ShowsDisplayTexts()
    {
        // The first action uses dateTime instead of when and has no offset. The second has an
        // unparsable when and a blank software name.
        var timeline = ParseManifest("""
            "assertion_store": { "c2pa.actions": { "actions": [
              { "action": "c2pa.created", "dateTime": "2024-05-06T07:08:09", "softwareAgent": "Camera",
                "digitalSourceType": "digitalCapture" },
              { "action": "c2pa.edited", "when": "not a time", "softwareAgent": { "name": " " } }
            ] } }
            """).Timeline;

        // The offset-less dateTime is expected to be read as UTC.
        var recorded = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
        // The expected text is built from the test machine's local zone, so the test holds in any
        // time zone.
        Assert.Equal(recorded.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz"), timeline[0].DisplayWhen);
        Assert.Equal(("Time recorded with the action.", "Camera", "Source: Digital capture"),
            (timeline[0].TimeMeaning, timeline[0].DisplaySoftware, timeline[0].DisplaySourceType));
        // Each missing value gets its own placeholder text, except the source type, which stays an
        // empty string.
        Assert.Equal(("Time not recorded", "The action has no recorded time.", "Software not recorded", ""),
            (timeline[1].DisplayWhen, timeline[1].TimeMeaning, timeline[1].DisplaySoftware, timeline[1].DisplaySourceType));
    }

    [Fact]
    public void Result_TakesFileEvidence()
    {
        // This evidence holds one Exif tag and no hash value.
        var evidence = new C2paFileEvidence("photo.jpg", ".jpg", 3, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch,
            "JPEG", "image/jpeg", null, "Read", new[] { new FileMetadataTag("Exif", "Make", "Camera") }, [], 0, false);

        // Because the result is a record, with copies it and replaces only FileEvidence.
        var result = Parse(ParentAndChild) with { FileEvidence = evidence };

        Assert.True(result.HasCredential);
        // Sha256Status is derived: NotComputed here, and Computed once Sha256 holds a value.
        Assert.Equal("NotComputed", result.FileEvidence!.Sha256Status);
        Assert.Equal("Computed", (evidence with { Sha256 = "ab12" }).Sha256Status);
        Assert.Equal("The timeline and the signer are what the Content Credentials claim. The signature shows that these " +
            "claims are unchanged since signing, not that they are true.", C2paInterpretation.Guidance);
        Assert.Equal("The file evidence (size, dates, hash and embedded metadata) is read from this copy of the file " +
            "and is not signed.", C2paInterpretation.FileEvidenceGuidance);
    }

    [Fact]
    public void Result_SerializesItsDataWithoutDisplayTexts()
    {
        // The result is serialized with default options, so property names keep their C# spelling.
        var json = JsonSerializer.Serialize(Parse(ParentAndChild));

        Assert.Contains("\"ParentManifestLabels\":[\"urn:parent\"]", json);
        Assert.Contains("\"SignedBy\":\"Child CA\"", json);
        // Display texts and HasCredential must be left out of the JSON, while data such as
        // ParentManifestLabels and SignedBy are included.
        foreach (var hidden in new[] { "DisplayWhen", "DisplaySoftware", "DisplaySourceType", "HasCredential" })
        {
            Assert.DoesNotContain(hidden, json);
        }
    }
}
