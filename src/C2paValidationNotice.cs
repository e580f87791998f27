/*
 * One validation notice: its code, its explanation and its report source.
 */
namespace C2paHistory.Core;

public sealed record C2paValidationNotice(string Code, string Explanation, string Source);
