/*
 * Derives a document group and document name for a tracked window by matching its process name and
 * window title against tab-separated rules from a local and a common rules file. Rules load lazily
 * on the first GetDocument call, which also starts a watcher on the local file. A change event
 * from that watcher clears the loaded rules, so the next call re-reads both files. Rule access,
 * rule clearing and watcher disposal all share one lock. Matches are cached per application, and
 * when jump lists are enabled a recent file path may replace the derived name.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Helpers;


namespace Plugins.CustomTitle
{
	[DocumentRetreiver(CallOrder=11)]
	public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
	{
		private readonly object _lock = new object();

        private readonly string CommonRulesPath;
        private readonly string LocalRulesPath;
        private readonly JumpListRecentFileRetriever jumpListRetriever;
        private readonly RecentFileCache recentFileCache;
        private CustomTitleFileWatcher _watcher;

        private string _localRulesFilePath;
        private string _commonRulesFilePath;

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(CommonRulesPath, "ManicTimeCustomTitleRules.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(LocalRulesPath, "ManicTimeCustomTitleLocalRules.txt");
        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            CommonRulesPath = commonRulesDir;
            LocalRulesPath = localRulesDir;
            recentFileCache = new RecentFileCache();
            jumpListRetriever = jumpListRecentFileRetriever;
        }

        /// <summary>
        /// The field is assigned before ReloadRulesAndAttachWatcher runs because that method reads
        /// this property again. The nested read then returns the path instead of recursing, and
        /// only the first read starts the watcher.
        /// </summary>
        private string LocalRulesFilePath
        {
            get
            {
                if (_localRulesFilePath == null)
                {
                    _localRulesFilePath = GetLocalRulesFilePath();
                    ReloadRulesAndAttachWatcher();
                }
                return _localRulesFilePath;
            }
        }

        private string CommonRulesFilePath
        {
            get
            {
                var path = _commonRulesFilePath;
                if (path == null)
                    path = _commonRulesFilePath = GetCommonRulesFilePath();
                return path;
            }
        }

        private TitleRule[] RuleDatas
        {
            get
            {
                var datas = _ruleDatas;
                if (datas == null)
                {
                    // TitleRule keeps default reference equality, so Union removes no rules from
                    // the two files. Local rules come first and are therefore tried before common
                    // ones.
                    datas =
                        _ruleDatas =
                        GetRuleDatas(LocalRulesFilePath)
                        .Union(GetRuleDatas(CommonRulesFilePath))
                        .ToArray();
                }
                return datas;
            }
        }
        /// <summary>
        /// Null means the rules are not loaded yet; OnFileChanged resets it to force a reload.
        /// </summary>
        private TitleRule[] _ruleDatas;

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_lock)
            {
                if (RuleDatas != null)
                {
                    // A cached result for this application is returned without evaluating any
                    // rule.
                    var doc = recentFileCache.GetOrClearFromCache(application);
                    if (doc != null)
                        return doc;
					// Rules are tried in file order, and the first one that yields a non-empty
					// group name wins.
					foreach (var data in RuleDatas.Where(x => string.Equals(application.ProcessName, x.ProcessName, StringComparison.OrdinalIgnoreCase)))
					{
						string groupName = "", title = "";

						// With a replacement, each regex match in the title is substituted and the
						// rest of the title is kept. For example, title "Report.docx - Word" with
						// pattern "(.*) - Word" and replacement "$1" gives "Report.docx". A rule
						// whose pattern does not match is skipped.
						if (data.DocumentReplacement != null)
						{
							string value;
                            if (!TryReplaceVariables(application.WindowTitle, data.TitlePattern, data.DocumentReplacement, out value))
							    continue;
                            groupName = value;
						}
						else
						{
							// Without a replacement, the first capture group that is non-empty
							// after trimming becomes the group name. With no groups or no match,
							// the name stays empty and the rule yields nothing.
							var match = Regex.Match(application.WindowTitle, data.TitlePattern);
							if (match.Success && match.Groups.Count >= 2)
								for (int i = 1; i < match.Groups.Count; ++i)
								{
									groupName = match.Groups[i].ToString().Trim();
									if (!string.IsNullOrEmpty(groupName))
										break;
								}
						}

						// The document name follows the same two paths using DocumentPattern.
						// Without a DocumentPattern, DocumentNameReplacement is ignored and the
						// name equals the group name.
						if (data.DocumentPattern != null)
						{
							if (data.DocumentNameReplacement != null)
							{
								string value;
								if (!TryReplaceVariables(application.WindowTitle, data.DocumentPattern, data.DocumentNameReplacement, out value))
									continue;
								title = value;
							}
							else
							{
								var match = Regex.Match(application.WindowTitle, data.DocumentPattern);
								if (match.Success && match.Groups.Count >= 2)
									for (int i = 1; i < match.Groups.Count; ++i)
									{
										title = match.Groups[i].ToString().Trim();
										if (!string.IsNullOrEmpty(title))
											break;
									}
							}
						}
						else
							title = groupName;

						// An empty group name lets the loop move on to the next rule.
						if (!string.IsNullOrEmpty(groupName))
						{
							if (jumpListRetriever.IsEnabled)
							{
								var (documentPath, canCache) = jumpListRetriever.GetRecentFilePathDocument(groupName, application.ProcessId.Value);

                                var info = new DocumentInfo
								{
									DocumentGroupName = groupName,
                                    DocumentName = documentPath ?? title,
                                    DocumentType = "file",
                                };

                                // The result is cached only if the retriever allows it and either
                                // a path was found or the retry check returns true. Otherwise
                                // later calls query the jump list again.
                                if (canCache && (documentPath != null || recentFileCache.CheckJumpListFileRetryExceeded(true)))
                                {
                                   recentFileCache.Cache(application, info);
                                }
                                return info;
                            }
                            else
                            {
							    // Without jump lists, every successful match is cached.
							    var info = new DocumentInfo
							    {
								    DocumentGroupName = groupName, 
								    DocumentName = title,
								    DocumentType = "file",
							    };
							    recentFileCache.Cache(application, info);
							    return info;
                            }
						}
					}
				}

				return null;
			}
		}

        /// <summary>
        /// The evaluator counts the matches, so the method returns false when the pattern never
        /// matched. m.Result expands references such as $1 in the replacement.
        /// </summary>
        private bool TryReplaceVariables(string title, string regex, string value, out string result)
		{
			int index = 0;
			result = Regex.Replace(title, regex, m =>
			{
				index++;
				return m.Result(value);
			});
			return index > 0;
		}

		public void Dispose()
		{
			// Taking the lock keeps disposal from racing with GetDocument creating a watcher.
			lock (_lock)
				DisposeWatcher();
		}
		private void ReloadRulesAndAttachWatcher()
		{
			try
			{
				// The old watcher is unsubscribed first so its events cannot clear rules after it
				// is replaced.
				DisposeWatcher();
				_watcher = new CustomTitleFileWatcher(LocalRulesFilePath);
				_watcher.Changed += OnFileChanged;
				_watcher.Start();
			}
			catch (Exception ex)
			{
				// A failure is only logged, and rules still load but are not reloaded when the
				// file changes.
				ApplicationLog.WriteError(ex);
			}
		}

		private void DisposeWatcher()
		{
			if (_watcher != null)
			{
				_watcher.Changed -= OnFileChanged;
				_watcher.Stop();
				_watcher = null;
			}
		}

		private void OnFileChanged(object sender, EventArgs e)
		{
			// This only clears the rules; GetDocument reloads them. Because GetDocument reads
			// RuleDatas more than once, the lock keeps the rules from being cleared between those
			// reads.
			lock (_lock)
				_ruleDatas = null;
		}

		private class TitleRule
		{
			public string ProcessName { get; set; }
			public string TitlePattern { get; set; }
			public string DocumentPattern { get; set; }
			public string DocumentReplacement { get; set; }
			public string DocumentNameReplacement { get; set; }
		}

		/// <summary>
		/// Lines that are blank, start with '#', or have no tab after the first character are
		/// skipped. The columns are process, title regex, group replacement, name replacement and
		/// document regex. A missing file yields no rules. Any error is logged and yields an empty
		/// array, so one bad file does not block the other.
		/// </summary>
		private static TitleRule[] GetRuleDatas(string filePath)
		{
			/*# Customized window titles
			# Column separator is TAB (copy and paste from Excel)
			# Process name     Window title RE       Value
			chrome.exe         (.*) - Chrome          $1
			firefox.exe        *$1* - Mozilla Firefox $1
			msexcel.exe        (.*) - Microsoft Excel $1
			*/
			try
			{
				var text = "";

				IOHelper.PerformIOActionWithRetry(() =>
				{
					if (File.Exists(filePath))
						text = File.ReadAllText(filePath, Encoding.UTF8);
				});

				return text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
				    .Where(x => !x.StartsWith("#") && x.IndexOfAny(new [] {'\t'}) > 0)
				    .Select(x =>
				    {
				        // Every kept line has a tab, so fields[1] exists. For example,
				        // "chrome.exe\t(.*) - Chrome\t$1" gives DocumentReplacement "$1" and
				        // leaves the last two fields null.
				        var fields = x.Split('\t');
				        return new TitleRule
				               	{
				               		ProcessName = fields[0].Trim(),
				               		TitlePattern = fields[1].Trim(),
				               		DocumentReplacement = GetTrimmedField(fields, 2),
				               		DocumentNameReplacement = GetTrimmedField(fields, 3),
				               		DocumentPattern = GetTrimmedField(fields, 4)
				               	};
				    }).ToArray();
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return new TitleRule[0];
			}
		}

		/// <summary>
		/// A missing or blank column becomes null, which callers treat as "not set". For example, a
		/// three-field line read at index 3 returns null.
		/// </summary>
		internal static string GetTrimmedField(string[] fields, int index)
		{
			if (fields.Length <= index)
				return null;
			var value = fields[index]?.Trim();

			return !string.IsNullOrEmpty(value) ? value : null;
		}
	}
}
