// Stand-in for the JumpList package's AutomaticDestination (the package is not served): an automatic
// destinations file (*.automaticDestinations-ms) is a compound file whose DestList stream lists the
// application's recent files; this reads each entry's path and last-modified time.
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        private const int HeaderSize = 32;

        /// <summary>Bytes before an entry's path: 114 in version 1 of the format, 130 from version 2 on.</summary>
        private const int EntryFixedSizeV1 = 114;
        private const int EntryFixedSizeV2 = 130;

        public AutomaticDestination(string sourceFile)
        {
            byte[] destList;
            using (var root = RootStorage.OpenRead(sourceFile))
            using (var stream = root.OpenStream("DestList"))
            {
                destList = new byte[stream.Length];
                stream.ReadExactly(destList);
            }

            DestListEntries = ReadEntries(destList);
        }

        public List<DestListEntry> DestListEntries { get; }

        /// <summary>
        /// Header: version (int32), entry count (int32), pinned count, ... (32 bytes). Each entry holds
        /// droids and a host name, its id, the last-modified FILETIME at offset 100, the pin status,
        /// (from version 2 on: an access count and more), then the path length in characters (uint16)
        /// and the UTF-16 path; from version 2 on, 4 more bytes follow the path.
        /// </summary>
        private static List<DestListEntry> ReadEntries(byte[] data)
        {
            var version = BitConverter.ToInt32(data, 0);
            var count = BitConverter.ToInt32(data, 4);
            var fixedSize = version > 1 ? EntryFixedSizeV2 : EntryFixedSizeV1;
            var entries = new List<DestListEntry>(count);
            var offset = HeaderSize;
            for (var i = 0; i < count && offset + fixedSize <= data.Length; i++)
            {
                var lastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(data, offset + 100));
                var pathLength = BitConverter.ToUInt16(data, offset + fixedSize - 2) * 2;
                var path = Encoding.Unicode.GetString(data, offset + fixedSize, pathLength);
                entries.Add(new DestListEntry(path, lastModified.ToUniversalTime()));
                offset += fixedSize + pathLength + (version > 1 ? 4 : 0);
            }

            return entries;
        }
    }

    public record DestListEntry(string Path, DateTimeOffset LastModified);
}
