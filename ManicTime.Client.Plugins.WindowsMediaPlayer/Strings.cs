using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class Strings
{
    public static string WMP => LookupString(16291);
    public static string WMPLegacy => LookupString(16307);
    public static string WindowsMediaPlayerProcessName => LookupString(16330);
    public static string WindowsMediaPlayerLegacyProcessName => LookupString(16349);

    /// <summary>
    /// Throws when the id is not among the loaded strings, since the dictionary indexer is used
    /// directly.
    /// </summary>
    public static string LookupString(int id) => Lookup.Instance.Get(id);

    public static string DecodeString(int key)
    {
        var chars = "\u00F7\u00F5\u00F2\u00F4".ToCharArray();
        var index = chars.Length;

        // Each char is XORed with both 131 and the key, so the same key always gives the same
        // resource name.
        while (--index >= 0)
            chars[index] = (char)(chars[index] ^ 131 ^ key);

        return new string(chars);
    }

    private sealed class Lookup
    {
        public static readonly Lookup Instance = new();

        private readonly Dictionary<int, string> _strings = new();

        private Lookup()
        {
            var assembly = Assembly.GetExecutingAssembly();

            using (var stream = StringTableStream.Unpack(assembly.GetManifestResourceStream(DecodeString(0))))
            using (var reader = new BinaryReader(stream))
            {
                var length = stream.Length;

                while (stream.Position < length)
                    _strings.Add(((int)stream.Position + 34) ^ 16370, reader.ReadString());
            }
        }

        public string Get(int id) => _strings[id];
    }
}
