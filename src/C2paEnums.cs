/*
 * Status values for a credential inspection, and the kinds of timeline entry.
 */
namespace C2paHistory.Core;

public enum C2paInspectionStatus
{
    CredentialFound,
    NoCredential,
    Error
}

public enum C2paTimelineEntryKind
{
    Action,
    Signature
}
