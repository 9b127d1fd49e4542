/// <summary>
/// Statuses of LicenseFailure that no server sent. SafetyRejected marks input refused locally, so it
/// can't be mistaken for an HTTP status.
/// </summary>
internal static class LicenseFailureKind
{
    internal const int SafetyRejected = -1;
}
