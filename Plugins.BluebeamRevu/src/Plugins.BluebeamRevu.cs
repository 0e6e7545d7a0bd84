using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.BluebeamRevu
{
    public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered as a singleton so the per-version cache dictionaries survive between
            // calls instead of being rebuilt for every lookup.
            services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
        }
    }

    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.EveryMinute)]
    public class BluebeamRevuRetriever : DocumentRetreiverBase
    {
        readonly Dictionary<int, DateTime> _timestamps = new Dictionary<int, DateTime>();
        readonly Dictionary<int, ReadOnlyDictionary<string, SourceDocument>> _documentsByVersion = new Dictionary<int, ReadOnlyDictionary<string, SourceDocument>>();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            const string appName = "Revu.exe";
            var process = application.ProcessName;
            if (process is null) return false;
            return process.IsAnyOfIgnoringCase(appName, "Revu");
        }

        protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
        {
            DocumentInfo? documentInfo = null;
            string? docBaseName;
            // Without a major version there is no snapshot folder to read, so no lookup is
            // attempted.
            if (application.ProductMajorPart is null)
            {
                return null;
            }
            try
            {
                docBaseName = GetDocumentBaseName(application.WindowTitle);
                if(docBaseName is null)
                {
                    return null;
                }
                EnsureCacheInitialized(application.ProductMajorPart.Value);
                // A trailing '*' marks an unsaved document in the title and is stripped so
                // "Test3*" finds the cache entry "Test3".
                var info = _documentsByVersion.GetValueOrDefault(application.ProductMajorPart.Value)?.GetValueOrDefault(docBaseName.TrimEnd('*'));
                if (info is null)
                {
                    ApplicationLog.WriteInfo($"No document found with document name {docBaseName}.");
                    return null;
                }
                documentInfo = GetDocumentInfo(info);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                documentInfo = null;
            }
            return documentInfo;
        }

        /// <summary>
        /// Reads the document name from the window title of the process.
        /// The window title is the string after " - " in the title.
        /// It supports both ... - filename or ... : filename as formats.
        /// And in both cases the name is everything after the sign.
        /// </summary>
        private string? GetDocumentBaseName(string? windowTitle)
        {
            if (string.IsNullOrEmpty(windowTitle))
                return null;

            // In Bluebeam Revu, the processes are named differently and the window title as well
            //Revu:  [wheel] [spinningwheel] Bluebeam Revu x64 2021 - Test3.pdf(*)(Modified)
            //Bluebeam Vu.exe :  [wheel] Bluebeam Vu x64 2021: PV_194020-RE.pdf(*)(Modified)
            var baseName = GetMatchWithFilter(@"(?<=Bluebeam Revu x64 \d{4} - )(.+)");
            if (baseName is null)
            {
                baseName = GetMatchWithFilter(@"(?<=Bluebeam Vu x64 \d{4}: )(.+)");
            }
            return baseName;

            string? GetMatchWithFilter(string filter)
            {
                Match match;
                try
                {
                    match = Regex.Match(windowTitle, filter);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    return null;
                }

                // The name is the patterns' one capture group, after the lookbehind; Skip(1)
                // passes over the whole match.
                if (!match.Success && match.Groups.Count < 2)
                    return null;

                return match.Groups
                    .Cast<Group>()
                    .Skip(1)
                    .Select(g => g.ToString().Trim())
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Loads the property cache file for the given product version into the cache.
        /// </summary>
        private void EnsureCacheInitialized(int majorVersion)
        {
            var filePath = getSnapshotFileName(majorVersion);
            var file = new FileInfo(filePath);

            if (!file.Exists)
            {
                // A missing file is logged and recorded as an empty dictionary only once per
                // version, so later calls return quietly without logging again.
                if (!_documentsByVersion.ContainsKey(majorVersion))
                {
                    ApplicationLog.WriteError($"Snapshot file not exists for {file.FullName}");
                    _documentsByVersion.Add(majorVersion, ReadOnlyDictionary<string, SourceDocument>.Empty);
                }
                return;
            }

            // Reuses the cached dictionary only when the snapshot's write time still matches the
            // one recorded at load; any rewrite of the file forces a full reload.
            if (_documentsByVersion.GetValueOrDefault(majorVersion) != null && file.LastWriteTimeUtc == _timestamps.GetValueOrDefault(majorVersion))
            {
                return;
            }

            var items = readFile(file);

            // Keys on the name without extension, matching the title text after the trailing '*'
            // is trimmed; when several entries share a base name, the one with the latest
            // LastWriteTime wins, so two folders holding "Test3.pdf" resolve to the newer one.
            _documentsByVersion[majorVersion] = items
                .Select(d => new
                {
                    Key = Path.GetFileNameWithoutExtension(d.FileName),
                    Value = d
                })
                .GroupBy(g => g.Key)
                .Select(g => g.OrderByDescending(i => i.Value.LastWriteTime).First())
                .ToReadOnlyDictionary(df => df.Key, df => df.Value);

            _timestamps[majorVersion] = file.LastWriteTimeUtc;
        }

        /// <summary>
        /// Reads a property cache file from the given file pointer.
        /// </summary>
        private SourceDocument[] readFile(FileInfo file)
        {
            try
            {
                using var stream = file.OpenRead();
                using var reader = new BinaryReader(stream, Encoding.UTF8);

                return DocumentFileReader.ReadDocumentList(reader);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError($"File {file.FullName} contains error trying to be read.", e);
                return new SourceDocument[] { };
            }
        }

        /// <summary>
        /// Converts the document read from the file to the DocumentInfo which manicTime understands.
        /// </summary>
        private DocumentInfo GetDocumentInfo(SourceDocument p)
        {
            return new DocumentInfo
            {
                DocumentGroupName = p.FileName,
                DocumentName = Path.Combine(p.DirectoryName, p.FileName),
                DocumentType = "Revu",
            };
        }

        /// <summary>
        /// Creates the file name of the property cache file.
        /// </summary>
        private string getSnapshotFileName(int majorVersion)
        {
            var localApplicationData =
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // For version 21 the path is LocalApplicationData\Temp\21\snapshot.bin.
            return Path.Combine(Path.Combine(localApplicationData, $@"Temp\{majorVersion}"), "snapshot.bin");
        }
    }
}
