// Stand-in for the host program's shared helpers and logging: only the members the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared
{
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue> where TKey : notnull
    {
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }

        public static new ReadOnlyDictionary<TKey, TValue> Empty { get; } = new ReadOnlyDictionary<TKey, TValue>(new Dictionary<TKey, TValue>());
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    using Finkit.ManicTime.Shared;

    public static class HelperExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates)
        {
            return candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
        }

        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector) where TKey : notnull
        {
            return new ReadOnlyDictionary<TKey, TValue>(source.ToDictionary(keySelector, valueSelector));
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the log to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args)
        {
            Console.Error.WriteLine("INFO  " + (args.Length == 0 ? message : string.Format(message, args)));
        }

        public static void WriteError(string message, Exception exception = null)
        {
            Console.Error.WriteLine("ERROR " + message + (exception == null ? "" : " " + exception));
        }

        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine("ERROR " + exception);
        }
    }
}
