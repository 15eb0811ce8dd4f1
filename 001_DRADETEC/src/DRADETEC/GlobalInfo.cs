/*
 * Exposes four server settings (API, IP, port and cache) as read-only strings, read once from the
 * string pool into a lazily created singleton. Lazy's default mode makes the first access
 * thread-safe.
 */
namespace DRADETEC
{
    using System;
    using global::App.Strings;

    public class GlobalInfo
    {
        private readonly string ServerAPIValue;
        private readonly string ServerIPValue;
        private readonly string ServerPortValue;
        private readonly string ServerCacheValue;

        private static readonly Lazy<GlobalInfo> _instance = new Lazy<GlobalInfo>(() => new GlobalInfo());
        public static GlobalInfo Instance => _instance.Value;

        public string ServerAPI => ServerAPIValue;
        public string ServerIP => ServerIPValue;
        public string ServerPort => ServerPortValue;
        public string ServerCache => ServerCacheValue;

        /// <summary>
        /// The constructor is public, so other instances can exist besides Instance, and each one
        /// reads the same pooled values.
        /// </summary>
        public GlobalInfo()
        {
            ServerAPIValue = StringPool.GetString42();
            ServerIPValue = StringPool.GetString43();
            ServerPortValue = StringPool.GetString44();
            ServerCacheValue = StringPool.GetString45();
        }
    }
}
