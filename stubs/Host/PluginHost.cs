// Stand-in for the host program's plug-in loading: finds the configurators and [Plugin] classes of
// the part assemblies, builds the container with the host's own services and keeps what the parts register.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }

    public sealed partial class PluginHost : IDisposable
    {
        private readonly ServiceProvider _services;

        public IServiceProvider Services => _services;
        public IReadOnlyList<object> Plugins { get; }
        public GlobalAppSettings Settings { get; } = new GlobalAppSettings();

        /// <summary>The host's data folder, under LocalApplicationData.</summary>
        public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PluginHost");

        private PluginHost(IReadOnlyList<Assembly> assemblies)
        {
            var contexts = assemblies.ToDictionary(a => a, a => new PluginContext(a));
            var services = new ServiceCollection();
            services.AddSingleton(Settings);
            services.AddTimelineServices();
            foreach (var type in assemblies.SelectMany(LoadableTypes).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var withContext = type.GetConstructor(new[] { typeof(PluginContext) });
                var configurator = withContext != null ? withContext.Invoke(new object[] { contexts[type.Assembly] }) : Activator.CreateInstance(type);
                ((IServiceConfigurator)configurator!).ConfigureServices(services);
            }
            _services = services.BuildServiceProvider();
            Plugins = assemblies.SelectMany(LoadableTypes)
                .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
                .Select(t => Create(t, contexts[t.Assembly]))
                .ToArray();
        }

        /// <summary>The types that load here: a WPF view's base type does not.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null)!; }
        }

        /// <summary>Loads the part assemblies built beside the program.</summary>
        public static PluginHost Load(string directory)
        {
            return Load(Directory.GetFiles(directory, "*Plugins.*.dll").Select(Assembly.LoadFrom).ToArray());
        }

        public static PluginHost Load(params Assembly[] assemblies)
        {
            return new PluginHost(assemblies);
        }

        private object Create(Type type, PluginContext context)
        {
            var constructor = type.GetConstructors().Single();
            var arguments = constructor.GetParameters().Select(p =>
                p.ParameterType == typeof(PluginContext) ? context
                : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                    ? GetType().GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Instance)!.MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(this, null)
                    : _services.GetRequiredService(p.ParameterType));
            return constructor.Invoke(arguments.ToArray());
        }

        private Func<T> CreateFactory<T>()
        {
            return () => ActivatorUtilities.GetServiceOrCreateInstance<T>(_services);
        }

        /// <summary>The registered document retrievers in their CallOrder.</summary>
        public IEnumerable<IDocumentRetreiver> DocumentRetreivers =>
            _services.GetServices<IDocumentRetreiver>().OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);

        /// <summary>Asks each retriever in turn; one that throws is logged and the next is asked.</summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            foreach (var retreiver in DocumentRetreivers)
            {
                try
                {
                    var document = retreiver.GetDocument(application);
                    if (document != null) return document;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(retreiver.GetType().FullName, e);
                }
            }
            return null;
        }

        public void Dispose()
        {
            foreach (var plugin in Plugins.OfType<IDisposable>()) plugin.Dispose();
            _services.Dispose();
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(Assembly assembly)
        {
            AssemblyDir = Path.GetDirectoryName(assembly.Location)!;
            ContentDir = Path.Combine(global::ManicTime.PluginHost.DataDir, "Plugins", assembly.GetName().Name!);
            Spec = assembly.GetName().Name!;
        }

        /// <summary>The part, as the timeline types it registers name it.</summary>
        public string Spec { get; }

        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}
