/// <summary>
/// The protocol role this side announces when it opens a clipboard channel.
/// </summary>
internal enum ProtocolRole : byte
{
    Macintosh = 1,
}
