// Stand-in for the host program's global settings: values kept in memory, changed by the start's `set` command.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();
    }

    public class GlobalAppSettings
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new List<Action<IGlobalAppSettingsSnapshot>>();

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_lock) return new Snapshot(new Dictionary<string, string>(_values));
        }

        /// <summary>The host's form with a scope and a refresh flag: this stand-in has one scope, always current.</summary>
        public IGlobalAppSettingsSnapshot GetSnapshot(object scope, bool refresh) => GetSnapshot();

        /// <summary>Tells the handler of later changes; an exception from it is logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            Action<IGlobalAppSettingsSnapshot> safe = s =>
            {
                try { handler(s); }
                catch (Exception e) { ApplicationLog.WriteError(e); }
            };
            lock (_lock) _subscribers.Add(safe);
            return new Subscription(() => { lock (_lock) _subscribers.Remove(safe); });
        }

        public void Set(string key, string value)
        {
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_lock)
            {
                _values[key] = value;
                subscribers = _subscribers.ToArray();
            }
            var snapshot = GetSnapshot();
            foreach (var subscriber in subscribers) subscriber(snapshot);
        }

        private sealed class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly Dictionary<string, string> _values;

            public Snapshot(Dictionary<string, string> values) => _values = values;

            public T Get<T>(string key) =>
                _values.TryGetValue(key, out var value) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value)! : default!;

            public string DataDir() => global::ManicTime.PluginHost.DataDir;
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action _dispose;

            public Subscription(Action dispose) => _dispose = dispose;

            public void Dispose() => _dispose();
        }
    }
}
