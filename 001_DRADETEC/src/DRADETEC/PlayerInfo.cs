using System;

namespace DRADETEC
{
    public class PlayerInfo
    {
        /// <summary>
        /// Lazy creates the single instance on first access and is thread-safe for that creation.
        /// The setters themselves are not synchronized.
        /// </summary>
        private static readonly Lazy<PlayerInfo> instance = new Lazy<PlayerInfo>(() => new PlayerInfo());

        public static PlayerInfo Instance => instance.Value;

        // ข้อมูลนักเล่น
        public string PlayerName { get; set; }
        public string PlayerPassword { get; set; }
        /// <summary>
        /// This defaults to 0 until it is set.
        /// </summary>
        public int CacheVersion { get; set; }
    }
}
