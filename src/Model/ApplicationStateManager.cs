/*
 * Holds process-wide session and application state in one instance, created by the static
 * constructor and reached through Instance. The two string-keyed concurrent maps can be updated
 * from several threads without locking. The other properties are plain auto-properties with no
 * synchronization, so concurrent writers must coordinate themselves.
 */
using System.Collections.Concurrent;
using System.Net.Http;

namespace ObriNor.Model
{
    public sealed class ApplicationStateManager
    {
        private static readonly ApplicationStateManager _instance;
        public ConcurrentDictionary<string, byte> CompressionMap = new ConcurrentDictionary<string, byte>();
        public ConcurrentDictionary<string, byte> SendMap = new ConcurrentDictionary<string, byte>();
        
        /// <summary>
        /// Runs once before the type is first used, so Instance never returns null and every caller
        /// shares the same object.
        /// </summary>
        static ApplicationStateManager()
        {
            _instance = new ApplicationStateManager();
        }

        private ApplicationStateManager()
        {
            IsCancelPending = false;
            IsTerminating = false;
            IsDebug = false;
        }

        // Gets the singleton instance.
        public static ApplicationStateManager Instance
        {
            get
            {
                return _instance;
            }
        }

        public string Token { get; set; }
        public int UserID { get; set; }
        public string DisplayName { get; set; }
        public string UUID { get; set; }
        public string AppVersion { get; set; }
        public string UpdateVersion { get; set; }
        public int AppVersionInt { get; set; }
        public int UpdateVersionInt { get; set; }
        public bool IsCancelPending { get; set; }
        public bool IsTerminating { get; set; }
        public bool IsDebug { get; set; }
        public HttpClientHandler Handler { get; set; }
        public int Date { get; set; }
    }
}
