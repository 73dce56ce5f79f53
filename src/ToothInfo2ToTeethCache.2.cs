namespace SylaNex.E4D
{
    using System.Collections.Generic;
    /// <summary>
    /// Groups tooth ids under a tooth info key; each key's list holds each id at most once, in the
    /// order first added.
    /// </summary>
    public class ToothInfo2ToTeethCache
    {
        private Dictionary<string, List<string>> _cache = new Dictionary<string, List<string>>();
        /// <summary>
        /// Add the toothid to the toothInfo list if not already in it
        /// </summary>
        /// <param name="toothInfo"></param>
        /// <param name="toothId"></param>
        public void AddToothInfoToothPair(string toothInfo, string toothId)
        {
            if (_cache.ContainsKey(toothInfo))
            {
                // A repeated pair is ignored, so adding the same pair twice leaves one entry.
                if (!_cache[toothInfo].Contains(toothId))
                {
                    _cache[toothInfo].Add(toothId);
                }
            }
            else
            {
                _cache[toothInfo] = new List<string>();
                _cache[toothInfo].Add(toothId);
            }
        }
        /// <summary>
        /// Get the toothinfos
        /// </summary>
        /// <returns></returns>
        public IList<string> GetToothInfos()
        {
            // Returns a copy of the keys, so callers can change the returned list without touching
            // the cache.
            return new List<string>(_cache.Keys);
        }
        /// <summary>
        /// get the teeth matching the toothInfo
        /// </summary>
        /// <param name="toothInfo"></param>
        /// <returns></returns>
        public IList<string> GetTeethForToothInfo(string toothInfo)
        {
            if (_cache.ContainsKey(toothInfo))
            {
                // Returns the cached list itself, so changes made by the caller show up in later
                // lookups.
                return _cache[toothInfo];
            }
            // An unknown key gives a fresh empty list rather than null.
            return new List<string>();
        }
        /// <summary>
        /// The number of ToothInfos
        /// </summary>
        public int ToothInfoCount{ get{ return _cache.Count;} }
        /// <summary>
        /// Is the cache empty
        /// </summary>
        public bool IsEmpty {get { return _cache.Count == 0; }
    }
}
}
