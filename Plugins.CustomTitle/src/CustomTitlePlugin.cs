/*
 * Keeps a local rules file for custom titles and turns jump-list recent-file lookup on or off from
 * a global setting. The constructor first moves an older rules file from the data directory to the
 * path CustomTitleRetreiver gives, then writes default rules if no file is there, then subscribes
 * to setting changes. The service configurator builds one JumpListRecentFileRetriever and one
 * CustomTitleRetreiver that holds it, and registers both as singletons, the latter also as
 * IDocumentRetreiver, so the plugin and other consumers get the same instances.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Logging;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver _documentRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        /// <summary>
        /// Subscription handle from SafeSubscribe; it is disposed in Dispose.
        /// </summary>
        private readonly IDisposable _disposables;

        public CustomTitlePlugin(
            GlobalAppSettings appSettings,
            JumpListRecentFileRetriever jumpListRecentFileRetriever,
            CustomTitleRetreiver customTitleRetreiver
        )
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;

            _documentRetreiver = customTitleRetreiver;

            var snapshot = appSettings.GetSnapshot();

            Move(Path.Combine(snapshot.DataDir(), "-CustomAppTitle.jason"), _documentRetreiver.GetLocalRulesFilePath());

            // This runs after the migration, so the Resource.DefaultRulesText content is written only
            // when no old file was moved into place.
            CreateDefaultRulesFile(_documentRetreiver.GetLocalRulesFilePath());

            _disposables = appSettings.SafeSubscribe(OnGlobalAppSettingsChange);

            // The current snapshot is applied directly so the retriever starts in the right state
            // instead of waiting for the first change.
            OnGlobalAppSettingsChange(snapshot);

            void OnGlobalAppSettingsChange(IGlobalAppSettingsSnapshot s)
            {
                // A missing or null setting yields false, which leaves lookup disabled.
                var isEnabled = s.Get<bool?>("PluginActiveX4459338C8C40C293A3CD5D897F1C61DB").GetValueOrDefault();

                _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
            }
        }

        /// <summary>
        /// Every file-system failure is logged and swallowed, so a failed migration does not stop
        /// the plugin from starting, and the default-file step that follows can still fill an empty
        /// target.
        /// </summary>
        private void Move(string source, string target)
        {
            try
            {
                if (!File.Exists(source)) return;
                // A source file still holding only the Resource.DefaultRulesText content carries no
                // user rules, so it is removed instead of migrated.
                if (File.ReadAllText(source) == Resource.DefaultRulesText)
                {
                    File.Delete(source);
                    return;
                }
                if (File.Exists(target))
                {
                    // An existing target with its own content wins; the source is then left in
                    // place. A target holding only the Resource.DefaultRulesText content is replaced
                    // by the source.
                    if (File.ReadAllText(target) != Resource.DefaultRulesText) return;
                    File.Delete(target);
                }
                else EnsureParentDirExists(target);

                File.Move(source, target);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private void CreateDefaultRulesFile(string fileName)
        {
            try
            {
                // An existing file, whether migrated or edited by the user, is never overwritten.
                if (File.Exists(fileName)) return;
                EnsureParentDirExists(fileName);
                File.WriteAllText(fileName, Resource.DefaultRulesText);
                ApplicationLog.WriteInfo("Deleting file {0}", fileName);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private static void EnsureParentDirExists(string filePath)
        {
            // Path.GetDirectoryName returns null for a root path, and then nothing is created;
            // CreateDirectory builds every missing level at once.
            var directory = Path.GetDirectoryName(filePath);
            if (directory != null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Releases the settings subscription and disposes the CustomTitleRetreiver that the
        /// configurator also registers as a singleton.
        /// </summary>
        public void Dispose()
        {
            _disposables.Dispose();
            _documentRetreiver.Dispose();
        }
    }

    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            // Created once so that the same instance goes both into the container and into the
            // CustomTitleRetreiver constructor.
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            services.AddSingleton(jumpListRecentFileRetriever);
            CustomTitleRetreiver customTitleRetreiver;
            services.AddSingleton(
                customTitleRetreiver = new CustomTitleRetreiver(
                    pluginContext.AssemblyDir,
                    pluginContext.ContentDir, jumpListRecentFileRetriever
                )
            );
            // Registers the same object under the interface, so resolving either type gives one
            // shared instance.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        }
    }
}
