/*
 * Reads a media path and a JSON report path from the command line and parses the report with
 * C2paReportParser. It then prints the file path, validation state, trust summary, every manifest
 * with its parent labels, the timeline, the validation notices and the interpretation guidance.
 * The process returns 1 when fewer than two arguments are given or the report raises
 * InvalidDataException or JsonException, and returns 0 after printing.
 */
using System.Text.Json;
using C2paHistory.Core;

// Both arguments are required, because args[0] names the media file and args[1] the report, and
// Parse needs both.
if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <media file> <report.json>");
    return 1;
}

C2paInspectionResult result;
// Only report-format errors are caught here, so the message goes to standard error and the program
// exits with code 1.
try
{
    result = new C2paReportParser().Parse(args[0], File.ReadAllText(args[1]));
}
catch (Exception error) when (error is InvalidDataException or JsonException)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

Console.WriteLine($"File: {result.FilePath}");
Console.WriteLine($"Validation state: {result.ValidationState}");
Console.WriteLine($"Trust: {result.TrustSummary}");

Console.WriteLine("Manifests:");
foreach (var manifest in result.Manifests)
{
    // The u format writes the signing time as a universal sortable date and time.
    Console.WriteLine($"  {manifest.Order}. {manifest.Label}: {manifest.Title}, made with {manifest.ClaimGenerator}, " +
        $"signed by {manifest.SignatureIssuer} at {manifest.SignatureTime:u}");
    foreach (var parentLabel in manifest.ParentManifestLabels)
    {
        Console.WriteLine($"     parent: {parentLabel}");
    }
}

Console.WriteLine("Timeline:");
foreach (var entry in result.Timeline)
{
    // A missing signer becomes an empty part, so the filter below drops it along with every other
    // empty display text.
    var signedBy = entry.SignedBy is null ? string.Empty : $"signed by {entry.SignedBy}";
    var parts = new[] { entry.DisplayWhen, entry.DisplayAction, entry.DisplaySoftware, entry.DisplaySourceType, signedBy };
    // Dropping empty parts keeps the separators from doubling: with no software and no source
    // type, a row reads "when | action | signed by X".
    Console.WriteLine($"  {entry.Sequence}. {string.Join(" | ", parts.Where(part => part.Length > 0))}");
}

Console.WriteLine("Validation notices:");
foreach (var notice in result.ValidationNotices)
{
    Console.WriteLine($"  {notice.Code}: {notice.Explanation}");
}

Console.WriteLine(C2paInterpretation.Guidance);
return 0;
