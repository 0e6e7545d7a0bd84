// Stand-in for the host program's helpers: colours, days and the day start shift, activity descriptions, JSON
// settings and the protection of stored passwords; only the members the plug-ins call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>Colours are ints: 0xRRGGBB, or 0xAARRGGBB where the name says ARGB.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" as an RGB colour.</summary>
        public static int ToRgb(string value) => ToArgb(value) & 0xFFFFFF;

        /// <summary>"#RRGGBB" or "#AARRGGBB" as an ARGB colour, opaque when the alpha is left out.</summary>
        public static int ToArgb(string value)
        {
            var digits = value.TrimStart('#');
            var color = int.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return digits.Length == 6 ? unchecked((int)0xFF000000) | color : color;
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value) => value.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>
    /// Days are numbered as DateOnly.DayNumber. A day starts at its midnight plus the day start shift, so with a shift
    /// of 04:00 the day of 2026-01-05 runs from 2026-01-05 04:00 to 2026-01-06 04:00.
    /// </summary>
    public static class DateTimeHelper
    {
        public static DateTime GetShiftedTime(this DateTime dayStart, TimeSpan dayStartShift) => dayStart + dayStartShift;

        /// <summary>The day that the time falls in.</summary>
        public static int AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).FromUnshiftedDateTime();

        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        /// <summary>The day of the time's date.</summary>
        public static int FromUnshiftedDateTime(this DateTime time) => DateOnly.FromDateTime(time).DayNumber;
    }

    public static class DayStartShiftAppSettingsExtensions
    {
        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<TimeSpan>("DayStartShift");
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) => Describe(displayName, description);

        public static string GetPluginTooltipDescription(this string displayName, string description) => Describe(displayName, description);

        private static string Describe(string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static JsonSerializerSettings Default { get; } = new JsonSerializerSettings();
    }
}

namespace Finkit.ManicTime.Common
{
    public static class RandomColorGenerator
    {
        /// <summary>A random RGB colour, the same for the same name.</summary>
        public static int GetRandomColor(string name) => new Random(name.Aggregate(17, (hash, c) => unchecked(hash * 31 + c))).Next(0x1000000);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects the passwords that timelines store.</summary>
    public interface IPE
    {
        string Decrypt(string value);
    }

    /// <summary>This stand-in stores a password as its UTF-8 bytes in base64.</summary>
    public class Base64Ipe : IPE
    {
        public string Decrypt(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
}
