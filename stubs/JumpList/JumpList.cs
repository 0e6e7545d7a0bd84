// Stand-in for the JumpList package: reads the DestList stream of an .automaticDestinations-ms compound file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var reader = new BinaryReader(root.OpenStream("DestList"));
            return new AutomaticDestination(path, ReadDestList(reader));
        }

        /// <summary>
        /// A 32-byte header (version, entry count, ...), then one record per entry: the last
        /// modification FILETIME at 0x64, the path length in characters at 0x70 (version 1) or
        /// 0x80 (version 3 and later), the UTF-16 path, and from version 3 on 4 more bytes.
        /// </summary>
        private static List<DestListEntry> ReadDestList(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(24);
            var entries = new List<DestListEntry>(count);
            for (var i = 0; i < count; i++)
            {
                var record = reader.ReadBytes(version >= 3 ? 0x80 : 0x70);
                var modified = DateTime.FromFileTimeUtc(BitConverter.ToInt64(record, 0x64));
                var path = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
                if (version >= 3) reader.ReadInt32();
                entries.Add(new DestListEntry(path, new DateTimeOffset(modified)));
            }
            return entries;
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, IReadOnlyList<DestListEntry> destListEntries)
        {
            SourceFile = sourceFile;
            AppId = new AppIdInfo(Path.GetFileNameWithoutExtension(sourceFile));
            DestListEntries = destListEntries;
        }

        public string SourceFile { get; }
        public AppIdInfo AppId { get; }
        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }

    public class AppIdInfo
    {
        public AppIdInfo(string appId) => AppId = appId;

        public string AppId { get; }
    }

    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }
        public DateTimeOffset LastModified { get; }
    }
}
