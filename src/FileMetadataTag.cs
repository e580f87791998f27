/*
 * One embedded metadata tag from the file: its group, name and value.
 */
namespace C2paHistory.Core;

public sealed record FileMetadataTag(string Group, string Name, string Value);
