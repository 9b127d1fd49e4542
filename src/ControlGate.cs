/// <summary>
/// The values the app hands to the run gate: the user pause action, and the suspension reason
/// bits of a failure and of platform control. PlatformControl is a bit of its own, so it still
/// holds after the default reason 4 is restored.
/// </summary>
internal static class ControlGate
{
    internal const byte Pause = 2;
    internal const byte Failure = 4;
    internal const byte PlatformControl = 8;
}
