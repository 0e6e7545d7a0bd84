/*
 * Keeps the document last found for one window and counts jump-list lookups that failed. A cached
 * document is returned while the base cache is still up to date and both the window handle and the
 * application match. A mismatch drops the entry and resets the counter. Each counted failure also
 * drops the entry; once more than seven have accumulated, the retry limit is reported as exceeded.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        private WindowDocumentCache _cache;
        /// <summary>
        /// Reset only by a mismatch in GetOrClearFromCache, so failures for the same window keep
        /// adding up.
        /// </summary>
        public int _retryCount;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            this._cache = new WindowDocumentCache(applicationInfo, documentInfo, DocumentCacheOption.CacheWindowMatch);
        }

        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (this._cache == null)
            {
                return null;
            }

            if (this._cache.MatchesApplication(applicationInfo))
            {
                return this._cache.Document;
            }

            this._cache = null;
            this._retryCount = 0;
            return null;
        }

        /// <summary>
        /// With incrementCounter false this only reads the state. Starting from zero, the eighth
        /// incrementing call raises the count to 8 and is the first to return true.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                this._cache = null;
                this._retryCount++;
            }

            return this._retryCount > 7;
        }

        internal class WindowDocumentCache : DocumentCache
        {
            private System.IntPtr windowHandle;

            public System.IntPtr WindowHandle
            {
                get
                {
                    return windowHandle;
                }
                set
                {
                    windowHandle = value;
                }
            }

            public WindowDocumentCache(ApplicationInfo info, DocumentInfo document, DocumentCacheOption options)
                : base(info, document, options)
            {
                this.windowHandle = info.WindowHandle;
            }

            /// <summary>
            /// The handle is compared before IsMatch; every check must hold for the cached document
            /// to be reused.
            /// </summary>
            public bool MatchesApplication(ApplicationInfo info)
            {
                if (this.IsUpToDate()
                    && info.WindowHandle.Equals(this.windowHandle)
                    && this.IsMatch(info))
                {
                    return true;
                }

                return false;
            }
        }
    }
}
