/*
 * Maps integer keys to strings read from an embedded resource stream. Lookup goes through the
 * shared StringTable instance, whose constructor reads the whole stream once; Decrypt builds that
 * resource's name from a character array.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringLookup {
    internal delegate string StringDecryptor(int value);

    internal sealed class StringTable {
        private static readonly StringDecryptor decryptor = Decrypt;
        internal static readonly StringTable Instance = new StringTable();

        private Dictionary<int, string> strings;

        static StringTable() { }

        private StringTable() {
            long length;
            BinaryReader reader;
            Stream stream = HiddenStringTable.Open(Assembly.GetExecutingAssembly().GetManifestResourceStream(decryptor(0)));
            reader = new BinaryReader(stream);
            length = stream.Length;
            strings = new Dictionary<int, string>();
            while (stream.Position < length) {
                // Each key is the string's stream offset plus 84, XORed with 8098. Offsets only
                // grow, so keys never repeat; the string at offset 0 gets key 8182.
                strings.Add(((int) stream.Position + 84) ^ 8098,
                            reader.ReadString());
            }
        }

        public string Get(int key) {
            // A key with no entry throws KeyNotFoundException.
            return strings[key];
        }
    }

    internal static string Lookup(int key) {
        return StringTable.Instance.Get(key);
    }

    internal static string Decrypt(int value) {
        char[] chars = "ðéÔî".ToCharArray();
        int index;
        for (index = chars.Length; (index = index - 1) >= 0;) {
            // Each character is XORed with 128 and with value; the loop runs from the last index
            // down to 0.
            chars[index] = (char) (chars[index] ^ 128 ^ value);
        }
        return new string(chars);
    }
}
