using System.IO;

/// <summary>
/// The step of the hidden string table that would unpack its resource stream. No decoder is
/// written here: the stream is handed back as it is given.
/// </summary>
internal static class StringTableStream
{
    public static Stream Unpack(Stream stream) => stream;
}
