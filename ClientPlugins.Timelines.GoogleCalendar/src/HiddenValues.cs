using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Looks up the part's hidden strings. The strings and their lookup are not in this source.
    /// </summary>
    internal static class StringLookup
    {
        public static string GetString(int id)
        {
            throw new InvalidOperationException($"The string {id} is hidden and not in this source.");
        }
    }

    /// <summary>
    /// Looks up the part's hidden numbers. The numbers and their lookup are not in this source.
    /// </summary>
    internal static class Constants
    {
        public static double GetDouble(int id)
        {
            throw new InvalidOperationException($"The number {id} is hidden and not in this source.");
        }
    }
}
