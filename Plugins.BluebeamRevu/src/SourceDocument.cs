/*
 * Holds one record of the property cache file as read-only values. The retriever keys records by
 * FileName without its extension, keeping the one with the latest LastWriteTime when names repeat.
 */
using System;

internal class SourceDocument
{
    /// <summary>
    /// Arguments come in the record's file order; the reader trims the last string before passing
    /// it as tags.
    /// </summary>
    public SourceDocument(
        string directoryName,
        string fileName,
        DateTime lastWriteTime,
        int majorVersion,
        string comment,
        string tags)
    {
        DirectoryName = directoryName;
        FileName = fileName;
        LastWriteTime = lastWriteTime;
        MajorVersion = majorVersion;
        Comment = comment;
        Tags = tags;
    }

    public string DirectoryName { get; }
    public string FileName { get; }
    public DateTime LastWriteTime { get; }
    public int MajorVersion { get; }
    public string Comment { get; }
    public string Tags { get; }
}
