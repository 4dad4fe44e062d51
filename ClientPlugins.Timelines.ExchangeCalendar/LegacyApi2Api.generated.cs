/// <summary>
/// Supplies constant strings and numbers to the rest of the code from two embedded resources, each
/// read fully into memory before first use. StringLookup maps integer keys to strings read from one
/// resource, and ArrayLookup returns ints, longs, floats and doubles by index from tables read from
/// another. Each resource name is produced at run time by XOR-ing the characters of a fixed
/// literal. The nested table classes load themselves in their static initializers, so any read
/// error surfaces as a TypeInitializationException on the first lookup. ArrayLookup can also
/// rebuild a typed array from a byte buffer.
/// </summary>
internal sealed class StringLookup
{
    /// <summary>
    /// Throws KeyNotFoundException when the key isn't in the table.
    /// </summary>
    public static string LookupString(int key)
    {
        return StringTable.Instance.Get(key);
    }

    /// <summary>
    /// Each character is XOR-ed with 159 and with key, working from the last character to the
    /// first; the string table calls it with key 0, so only 159 changes the characters there.
    /// </summary>
    public static string DecryptString(int key)
    {
        char[] chars = "ôüÙî×".ToCharArray();
        int index = chars.Length;
        while ((index = index - 1) >= 0)
        {
            chars[index] = (char)(chars[index] ^ 159 ^ key);
        }

        return new string(chars);
    }

    private sealed class StringTable
    {
        /// <summary>
        /// Declared before Instance because static initializers run in textual order; the
        /// constructor of Instance calls this delegate, which would still be null if the two fields
        /// were swapped.
        /// </summary>
        private static readonly StringDecoder Decoder = new StringDecoder(StringLookup.DecryptString);

        public static readonly StringTable Instance = new StringTable();

        private System.Collections.Generic.Dictionary<int, string> strings;

        private StringTable()
        {
            // The resource with the decoded name must be embedded in this assembly; otherwise the
            // stream is null and reading its length fails.
            System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Decoder.Invoke(0));
            long length = stream.Length;
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
            strings = new System.Collections.Generic.Dictionary<int, string>();
            while (stream.Position < length)
            {
                // The key uses the string's starting offset, because the key expression is
                // evaluated before ReadString moves Position past the length prefix and text. A
                // string starting at offset 0 is stored under (0 + 28) ^ 35023 = 35027.
                strings.Add(((int)stream.Position + 28) ^ 35023, reader.ReadString());
            }
        }

        public string Get(int key)
        {
            return strings[key];
        }
    }

    private delegate string StringDecoder(int key);
}

internal class ArrayLookup
{
    /// <summary>
    /// An out-of-range index throws IndexOutOfRangeException, and a table whose stored count was
    /// zero or less was never allocated, so any lookup into it throws NullReferenceException.
    /// </summary>
    public static int GetInt(int index)
    {
        return ArrayTables.Instance.IntValues[index];
    }

    public static long GetLong(int index)
    {
        return ArrayTables.Instance.LongValues[index];
    }

    public static float GetFloat(int index)
    {
        return ArrayTables.Instance.FloatValues[index];
    }

    public static double GetDouble(int index)
    {
        return ArrayTables.Instance.DoubleValues[index];
    }

    /// <summary>
    /// Parses a single array from the buffer through ReadArray and disposes the memory stream
    /// whether or not parsing succeeds.
    /// </summary>
    public static System.Array DeserializeArray(byte[] data)
    {
        System.IO.Stream stream = new System.IO.MemoryStream(data);
        try
        {
            return ArrayTables.ReadArray(stream);
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Produces the resource name for the number tables by XOR-ing each literal character with 151.
    /// </summary>
    public static string DecodeKey()
    {
        char[] chars = "ÙÔØçÇ".ToCharArray();
        int index = chars.Length;
        while ((index = index - 1) >= 0)
        {
            chars[index] = (char)(chars[index] ^ 151);
        }

        return new string(chars);
    }

    private sealed class ArrayTables
    {
        /// <summary>
        /// Must stay above Instance for the same initialization-order reason as the decoder in
        /// StringTable.
        /// </summary>
        private static readonly ByteDecoder Decoder = new ByteDecoder(ArrayLookup.DecodeKey);

        public static readonly ArrayTables Instance = new ArrayTables();

        internal int[] IntValues;

        internal long[] LongValues;

        internal float[] FloatValues;

        internal double[] DoubleValues;

        private ArrayTables()
        {
            System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Decoder.Invoke());
            ReadTables(stream);
        }

        /// <summary>
        /// The resource holds four sections in a fixed order, ints, longs, floats and doubles, each
        /// a masked Int32 count followed by that many values, so the reads here must follow exactly
        /// that order. Each section's values are stored from the last index down to the first.
        /// </summary>
        private void ReadTables(System.IO.Stream stream)
        {
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
            // Counts and the int and long values are unmasked by XOR with fixed constants; a count
            // of zero or less leaves that array null.
            int count = reader.ReadInt32() ^ 2104044610;
            if (count > 0)
            {
                IntValues = new int[count];
                while ((count = count - 1) >= 0)
                {
                    IntValues[count] = reader.ReadInt32() ^ 1843849061;
                }
            }
            // This count is XOR-ed with two constants in turn, which is the same as XOR-ing with
            // their combined value.
            count = reader.ReadInt32() ^ 838166534 ^ 433107372;
            if (count > 0)
            {
                LongValues = new long[count];
                while ((count = count - 1) >= 0)
                {
                    LongValues[count] = reader.ReadInt64() ^ 73176652;
                }
            }
            count = reader.ReadInt32() ^ 48087397;
            if (count > 0)
            {
                FloatValues = new float[count];
                while ((count = count - 1) >= 0)
                {
                    // Floats and doubles are read as stored, with no mask applied.
                    FloatValues[count] = reader.ReadSingle();
                }
            }
            count = reader.ReadInt32() ^ 1430607159;
            if (count > 0)
            {
                DoubleValues = new double[count];
                while ((count = count - 1) >= 0)
                {
                    DoubleValues[count] = reader.ReadDouble();
                }
            }
        }

        /// <summary>
        /// The layout is a masked Int32 element count, a type name, a kind byte and then the
        /// elements. Kinds 1 and 2 return byte and char arrays directly and ignore the type name.
        /// Any other kind builds an array of the named type, and Type.GetType with true throws if
        /// that name can't be resolved.
        /// </summary>
        internal static System.Array ReadArray(System.IO.Stream stream)
        {
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
            int length = reader.ReadInt32() ^ 44836773;
            string typeName = reader.ReadString();
            byte kind = reader.ReadByte();
            if (kind == 1)
            {
                byte[] bytes = new byte[length];
                reader.Read(bytes, 0, length);
                return bytes;
            }
            if (kind == 2)
            {
                return reader.ReadChars(length);
            }
            System.Array array = System.Array.CreateInstance(System.Type.GetType(typeName, true), length);
            ReadValues(kind, array, length, reader);
            return array;
        }

        /// <summary>
        /// Reads length values of the single primitive type chosen by kind, 3 through 13, and
        /// stores each one with SetValue. An unknown kind throws InvalidOperationException on the
        /// first element; with a length of zero the kind is never checked. A value that can't be
        /// stored as the array's element type makes SetValue throw.
        /// </summary>
        private static void ReadValues(byte kind, System.Array array, int length, System.IO.BinaryReader reader)
        {
            int index = 0;
            object value;

            while (index < length)
            {
                switch (kind)
                {
                    case 3:
                    {
                        value = reader.ReadBoolean();
                        break;
                    }

                    case 4:
                    {
                        value = reader.ReadDouble();
                        break;
                    }

                    case 5:
                    {
                        value = reader.ReadInt16();
                        break;
                    }

                    case 6:
                    {
                        value = reader.ReadInt32();
                        break;
                    }

                    case 7:
                    {
                        value = reader.ReadInt64();
                        break;
                    }

                    case 8:
                    {
                        value = reader.ReadSByte();
                        break;
                    }

                    case 9:
                    {
                        value = reader.ReadSingle();
                        break;
                    }

                    case 10:
                    {
                        value = reader.ReadUInt16();
                        break;
                    }

                    case 11:
                    {
                        value = reader.ReadUInt32();
                        break;
                    }

                    case 12:
                    {
                        value = reader.ReadUInt64();
                        break;
                    }

                    case 13:
                    {
                        value = reader.ReadDecimal();
                        break;
                    }

                    default:
                    {
                        throw new System.InvalidOperationException();
                    }
                }
                array.SetValue(value, index);
                index++;
            }
        }
    }

    /// <summary>
    /// Matches DecodeKey, which takes no argument, unlike StringDecoder.
    /// </summary>
    private delegate string ByteDecoder();
}
