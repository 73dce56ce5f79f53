using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaNex.E4D
{
    /// <summary>
    /// Caches the teeth associated with each tooth info
    /// </summary>
    public class ToothInfo2ToTeethCache
    {
        /// <summary>
        /// Keys compare ordinally and case-sensitively. Each list holds distinct tooth ids in the
        /// order they were first added.
        /// </summary>
        private Dictionary<string, List<string>> _cache = new Dictionary<string, List<string>>();

        /// <summary>
        /// Add a new tooth info
        /// </summary>
        public void AddToothInfoToothPair(string toothInfo, string toothId)
        {
            if (_cache.ContainsKey(toothInfo))
            {
                // A repeated pair is ignored, so a tooth appears at most once per tooth info.
                if(!_cache[toothInfo].Contains(toothId))
                    _cache[toothInfo].Add(toothId);
            }
            else
            {
                _cache[toothInfo] = new List<string>();
                _cache[toothInfo].Add(toothId);
            }
        }

        /// <summary>
        /// Return a list of tooth infos 
        /// </summary>
        /// <returns>aList with all tooth infos in the cache</returns>
        public IList<string> GetToothInfos()
        {
            // Returns a copy of the keys, so callers may add pairs while iterating the result.
            return new List<string>(_cache.Keys);
        }

        /// <summary>
        /// Return the list of teeth for a tooth info
        /// </summary>
        /// <returns>A list with all teeth associated to tooth info</returns>
        public IList<string> GetTeethForToothInfo(string toothInfo)
        {
            if(_cache.ContainsKey(toothInfo)){
                // Returns the cached list itself, so changes made by the caller show up in the
                // cache. An unknown tooth info gets a new empty list.
                return _cache[toothInfo];
            }
            return new List<string>();
        }

        /// <summary>
        ///Return the number of tooth infos in the cache
        /// </summary>
        public int ToothInfoCount
        {
            get { return _cache.Count; }
        }

        public bool IsEmpty
        {
            get { return _cache.Count == 0; }
        }
    }
}
