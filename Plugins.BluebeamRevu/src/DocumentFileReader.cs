using System;
using System.IO;
using System.Linq;

internal static class DocumentFileReader
{
    /// <summary>
    /// Reads the entire property cache file.
    /// </summary>
    public static SourceDocument[] ReadDocumentList(BinaryReader reader)
    {
        // We dont use the version at this point.
        reader.ReadInt64();
        var count = reader.ReadUInt32();
        // We dont use startOffset at this point.
        reader.ReadUInt32();

        // A count above int.MaxValue turns negative on the cast and Range throws, which readFile
        // catches and turns into an empty list.
        return Enumerable.Range(1, (int)count)
            .Select(_ =>
            {
                // We don't use the recordOffset at this moment.
                reader.ReadInt64();

                // We don't use the isDeleted at this moment.
                reader.ReadBoolean();

                return readDocument(reader);
            })
            .ToArray();
    }

    /// <summary>
    /// Reads a single property cache record.
    /// </summary>
    private static SourceDocument readDocument(BinaryReader reader)
    {
        // Strings are length-prefixed as BinaryReader.ReadString expects, decoded as UTF-8 by the
        // reader's encoding.
        var path = reader.ReadString();
        var name = reader.ReadString();
        var ticks = reader.ReadInt64();
        // Ticks are taken as DateTimeKind.Unspecified; they only matter for ordering duplicates by
        // recency.
        var time = new DateTime(ticks);
        var size = reader.ReadInt32();
        var guid = reader.ReadString();
        var extensions = reader.ReadString().Trim();

        return new SourceDocument(path, name, time, size, guid, extensions);
    }
}
