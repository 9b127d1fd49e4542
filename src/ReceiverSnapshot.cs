using CrossInput.Platform;

/// <summary>
/// What the session runner publishes about the live connection. The latencies are in
/// milliseconds; EventsPerSecond counts input sent or injected over the last second.
/// </summary>
internal sealed record ReceiverSnapshot(
    string State,
    IReadOnlyList<DisplayInfo> Displays,
    string SelectedDisplay,
    double EventsPerSecond,
    double InjectionDelayMs,
    string LastError,
    bool Bidirectional,
    SharedDesk? Desk,
    SessionScreen[] Screens,
    bool CanEdit,
    double RttMs,
    double CaptureToQueueMs,
    EventCategoryCounts Categories,
    int ReconnectCount,
    double QueueToSendMs,
    double CaptureToSendMs,
    string ClipboardStatus)
{
    public Guid? FileConnection { get; init; }
    public FileTransferStatus? Files { get; init; }
    public bool FileCommandFailed { get; init; }
}
