/*
 * Plain records carrying peer and nearby-device data, plus a browse result that pairs the found
 * devices with the last error text.
 */
namespace CrossInput.Platform;

internal sealed record PeerRow(string device_id, string state)
{
    /// <summary>
    /// Exact, case-sensitive match.
    /// </summary>
    public bool IsActive => state == "active";
}

/// <summary>A nearby device found on the local network.</summary>
internal sealed record NearbyDevice(
    string device_id,
    string role,
    string purpose,
    string[] addresses,
    bool input_compatible,
    bool pairing_compatible,
    bool comparison_compatible = false);

internal sealed record BrowserSnapshot(NearbyDevice[] devices, string last_error);
