using System;

namespace DRADETEC
{
    public class CacheHashItem
    {
        /// <summary>
        /// Both properties are unvalidated and may be null.
        /// </summary>
        public String FileName { get; set; }
        public String Hash { get; set; }
    }
}
