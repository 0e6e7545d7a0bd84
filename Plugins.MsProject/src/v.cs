using System;
using System.IO;

/// <summary>
/// Reads the part's hidden string table. The table and its reading are not in this source.
/// </summary>
internal static class v
{
    public static Stream di(Stream stream)
    {
        throw new InvalidOperationException("The string table is hidden and not in this source.");
    }
}
