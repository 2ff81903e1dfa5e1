/*
 * Detects repeated message IDs within a time window. IsDistinct returns true when the ID was seen
 * before and has not expired. It returns false when the ID is new, blank or expired, and records
 * the ID with an expiry OverdueMinute minutes ahead. Concurrent callers are handled through
 * conditional ConcurrentDictionary operations, plus a lock around bulk cleanup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CyneVik
{
    /// <summary>
    /// MessageId去重帮助类
    /// </summary>
    public class MessageIdDistinctHelper
    {
        /// <summary>
        /// Maps each message ID to the time its record expires; entries are only removed in bulk
        /// once the cache grows past 100,000.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _msgIdCache = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="overdueMinute"></param>
        public MessageIdDistinctHelper(int overdueMinute = 5)
        {
            OverdueMinute = overdueMinute;
        }

        private int OverdueMinute { get; set; }
        /// <summary>
        /// Because this lock is static, cleanup across all instances goes through it, even though
        /// each instance has its own cache.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// 是否重复消息
        /// </summary>
        /// <param name="msgId"></param>
        /// <returns></returns>
        public bool IsDistinct(string msgId)
        {
            // Blank IDs are never recorded and always report false.
            if (!string.IsNullOrWhiteSpace(msgId))
            {
                // An unexpired record means a duplicate. An expired one is renewed with TryUpdate,
                // which succeeds only if the stored expiry still equals oldValue; if another
                // thread renewed it first, this call reports a duplicate. With 5 minutes: an ID
                // first seen at t returns false and expires at t+5, at t+3 it returns true, and at
                // t+6 it is renewed to t+11 and returns false.
                if (_msgIdCache.TryGetValue(msgId, out DateTime oldValue))
                {
                    //已过期的重新计时，视为新消息
                    return oldValue > DateTime.Now || !_msgIdCache.TryUpdate(msgId, DateTime.Now.AddMinutes(OverdueMinute), oldValue);
                }
                // Cleanup runs only above 100,000 entries and removes expired records. The count
                // is checked again inside the lock because another thread may have just cleaned
                // up.
                if (_msgIdCache.Count > 100000)
                {
                    lock (_lock)
                    {
                        if (_msgIdCache.Count > 100000)
                        {
                            var result = _msgIdCache
                                .Where(s => s.Value <= DateTime.Now)
                                .ToList();
                            // Removing through ICollection deletes a pair only if both key and
                            // value still match, so records renewed since the snapshot survive.
                            foreach (var item in result)
                            {
                                //只移除未被更新的过期项，并发加入的保留
                                ((ICollection<KeyValuePair<string, DateTime>>)_msgIdCache).Remove(item);
                            }
                        }
                    }
                }
                // TryAdd fails when another thread added the same ID between the lookup and here,
                // which counts as a duplicate.
                if (!_msgIdCache.TryAdd(msgId, DateTime.Now.AddMinutes(OverdueMinute)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
