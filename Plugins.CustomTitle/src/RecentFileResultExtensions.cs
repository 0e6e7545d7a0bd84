namespace Plugins.CustomTitle;

internal static class RecentFileResultExtensions
{
    /// <summary>
    /// True when the jump-list search found no file.
    /// </summary>
    public static bool IsNull(this (string appName, string filePath, DateTimeOffset? lastWriteTime) result)
    {
        return result.filePath == null;
    }
}
