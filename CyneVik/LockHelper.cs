/*
 * Serializes work per string key: calls with the same key run their callbacks under one shared
 * Nito.AsyncEx AsyncLock, while different keys run independently. Each Lock or LockAsync call
 * first runs an hourly sweep that drops entries unused for 60 minutes. It then loops: fetch or add
 * the key's entry, stamp its use time, acquire its lock, confirm the sweep has not removed that
 * entry meanwhile, and run the callback. Callback exceptions are logged under the key and
 * rethrown, and the using block releases the lock. The per-key locks are not reentrant, so taking
 * the same key again inside the callback waits forever.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CyneVik
{
    /// <summary>
    /// 加锁帮助类
    /// </summary>
    public class LockHelper
    {
        #region 内部变量
        /// <summary>
        /// 记录锁
        /// </summary>
        private static readonly ConcurrentDictionary<string, LockObject> _lockObjects = new ConcurrentDictionary<string, LockObject>();
        /// <summary>
        /// 日志
        /// </summary>
        private static readonly ILogger _log = LogManager.GetLogger("锁帮助类");
        /// <summary>
        /// 记录移除异常时间
        /// </summary>
        private static DateTime _lastRemoveDateTime = DateTime.Now.AddHours(1);

        /// <summary>
        /// 移除锁定
        /// </summary>
        private static readonly Nito.AsyncEx.AsyncLock _removeLockObject = new Nito.AsyncEx.AsyncLock();


        #endregion

        #region 帮助方法
        /// <summary>
        /// 移除超时锁
        /// </summary>
        private static void RemoveTimeoutLockObject()
        {
            // These quick checks run without the sweep lock. _lastRemoveDateTime starts one hour
            // after type initialization, so no sweep happens in the first hour.
            if (_lockObjects.IsEmpty)
            {
                return;
            }
            //异常时间未到，不执行处理
            if (DateTime.Now < _lastRemoveDateTime)
            {
                return;
            }
            // Only one sweep runs at a time. The time is checked again inside because a caller
            // that waited here may find that another sweep just finished and pushed the next one
            // an hour ahead.
            using (_removeLockObject.Lock())
            {
                //异常时间未到，不执行处理
                if (DateTime.Now < _lastRemoveDateTime)
                {
                    return;
                }
                // An entry qualifies once 60 minutes have passed since a caller last looked it up.
                // A callback holding the lock longer than that also leaves an old stamp, which is
                // why RemoveIfFree checks that the lock is free.
                var keys = _lockObjects.Values.Where(w => (DateTime.Now - w.UpdateDateTime).TotalMinutes >= 60)
                    .Select(s => s.Key).ToList();
                foreach (var key in keys)
                {
                    RemoveIfFree(key);
                }
                // The next sweep is allowed one hour after this one finishes, whether or not
                // anything was removed.
                _lastRemoveDateTime = DateTime.Now.AddHours(1);
            }
        }

        /// <summary>
        /// 移除超时锁
        /// </summary>
        private static async System.Threading.Tasks.Task RemoveTimeoutLockObjectAsync()
        {
            if (_lockObjects.IsEmpty)
            {
                return;
            }
            //异常时间未到，不执行处理
            if (DateTime.Now < _lastRemoveDateTime)
            {
                return;
            }
            // Runs the same sweep as the synchronous version and shares its AsyncLock, so
            // synchronous and asynchronous sweeps never overlap.
            using (await _removeLockObject.LockAsync())
            {
                //异常时间未到，不执行处理
                if (DateTime.Now < _lastRemoveDateTime)
                {
                    return;
                }
                var keys = _lockObjects.Values.Where(w => (DateTime.Now - w.UpdateDateTime).TotalMinutes >= 60)
                    .Select(s => s.Key).ToList();
                foreach (var key in keys)
                {
                    RemoveIfFree(key);
                }
                _lastRemoveDateTime = DateTime.Now.AddHours(1);
            }
        }

        /// <summary>
        /// 只在此刻无人持有或等待时移除锁
        /// </summary>
        private static void RemoveIfFree(string key)
        {
            try
            {
                // With an already-cancelled token, acquisition succeeds only when the lock is free
                // at once. If someone holds it, OperationCanceledException is thrown and swallowed
                // below, and the entry stays.
                using (_lockObjects[key].AsyncLock.Lock(new System.Threading.CancellationToken(true)))
                {
                    // The entry is removed while its lock is held. A caller that fetched this old
                    // object earlier will acquire it afterwards, fail the IsRemoved check and
                    // retry with a fresh entry.
                    _lockObjects.TryRemove(key, out _);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// 拿到的锁是否已被清理移除，移除了则要重新获取
        /// </summary>
        private static bool IsRemoved(string key, LockObject lockObject)
        {
            // Uses reference comparison: it returns true when the key is gone or now maps to a
            // different LockObject, meaning the lock just acquired no longer guards this key.
            return !_lockObjects.TryGetValue(key, out LockObject current) || current != lockObject;
        }
        #endregion

        #region 加锁处理
        /// <summary>
        /// Returns the callback's result, or null when action is null.
        /// </summary>
        public static object Lock(string key, Func<object> action)
        {
            RemoveTimeoutLockObject();
            while (true)
            {
                if (_lockObjects.TryGetValue(key, out LockObject lockObject))
                {
                    // The entry is stamped before acquisition, so callers that are still waiting
                    // also count as recent use.
                    lockObject.UpdateDateTime = DateTime.Now;
                    using (lockObject.AsyncLock.Lock())
                    {
                        // A sweep between the lookup and the acquisition may have removed this
                        // entry. continue leaves the using block, releasing the stale lock, and
                        // the loop fetches or creates the current entry.
                        if (IsRemoved(key, lockObject))
                        {
                            continue;
                        }
                        try
                        {
                            return action?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            // The key is logged as the message, and throw keeps the original
                            // stack; the using block releases the lock on the way out.
                            _log.Error(ex, key);
                            throw;
                        }
                    }
                }
                else
                {
                    // If another thread adds the key first, TryAdd simply fails, and the next
                    // iteration uses whichever entry was stored, so all callers share one lock
                    // object.
                    _lockObjects.TryAdd(key, new LockObject { Key = key, AsyncLock = new Nito.AsyncEx.AsyncLock(), UpdateDateTime = DateTime.Now });
                }
            }
        }

        /// <summary>
        /// In this void variant a null action just takes and releases the lock; break leaves the
        /// retry loop after success.
        /// </summary>
        public static void Lock(string key, Action action)
        {
            RemoveTimeoutLockObject();
            while (true)
            {
                if (_lockObjects.TryGetValue(key, out LockObject lockObject))
                {
                    lockObject.UpdateDateTime = DateTime.Now;
                    using (lockObject.AsyncLock.Lock())
                    {
                        if (IsRemoved(key, lockObject))
                        {
                            continue;
                        }
                        try
                        {
                            action?.Invoke();
                            break;
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, key);
                            throw;
                        }
                    }
                }
                else
                {
                    _lockObjects.TryAdd(key, new LockObject { Key = key, AsyncLock = new Nito.AsyncEx.AsyncLock(), UpdateDateTime = DateTime.Now });
                }
            }
        }

        /// <summary>
        /// Unlike the object overload, a null action here throws NullReferenceException, which is
        /// logged and rethrown.
        /// </summary>
        public static T Lock<T>(string key, Func<T> action)
        {
            RemoveTimeoutLockObject();
            while (true)
            {
                if (_lockObjects.TryGetValue(key, out LockObject lockObject))
                {
                    lockObject.UpdateDateTime = DateTime.Now;
                    using (lockObject.AsyncLock.Lock())
                    {
                        if (IsRemoved(key, lockObject))
                        {
                            continue;
                        }
                        try
                        {
                            return action.Invoke();
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, key);
                            throw;
                        }
                    }
                }
                else
                {
                    _lockObjects.TryAdd(key, new LockObject { Key = key, AsyncLock = new Nito.AsyncEx.AsyncLock(), UpdateDateTime = DateTime.Now });
                }
            }
        }
        #endregion

        #region 异步加锁处理
        /// <summary>
        /// Waits for the lock without blocking a thread. The lock stays held across the awaited
        /// func, so func must not take the same key.
        /// </summary>
        public static async System.Threading.Tasks.Task LockAsync(string key, Func<System.Threading.Tasks.Task> func)
        {
            await RemoveTimeoutLockObjectAsync();
            while (true)
            {
                if (_lockObjects.TryGetValue(key, out LockObject lockObject))
                {
                    lockObject.UpdateDateTime = DateTime.Now;
                    using (await lockObject.AsyncLock.LockAsync())
                    {
                        if (IsRemoved(key, lockObject))
                        {
                            continue;
                        }
                        try
                        {
                            await func.Invoke();
                            break;
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, key);
                            throw;
                        }
                    }
                }
                else
                {
                    _lockObjects.TryAdd(key, new LockObject { Key = key, AsyncLock = new Nito.AsyncEx.AsyncLock(), UpdateDateTime = DateTime.Now });
                }
            }
        }

        /// <summary>
        /// Returns the awaited result of action and follows the same retry and logging rules as the
        /// other overloads.
        /// </summary>
        public static async System.Threading.Tasks.Task<T> LockAsync<T>(string key, Func<System.Threading.Tasks.Task<T>> action)
        {
            await RemoveTimeoutLockObjectAsync();
            while (true)
            {
                if (_lockObjects.TryGetValue(key, out LockObject lockObject))
                {
                    lockObject.UpdateDateTime = DateTime.Now;
                    using (await lockObject.AsyncLock.LockAsync())
                    {
                        if (IsRemoved(key, lockObject))
                        {
                            continue;
                        }
                        try
                        {
                            return await action.Invoke();
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, key);
                            throw;
                        }
                    }
                }
                else
                {
                    _lockObjects.TryAdd(key, new LockObject { Key = key, AsyncLock = new Nito.AsyncEx.AsyncLock(), UpdateDateTime = DateTime.Now });
                }
            }
        }
        #endregion
        /// <summary>
        /// 锁定关系
        /// </summary>
        private class LockObject
        {
            /// <summary>
            /// The key is stored so the sweep can map idle entries back to their dictionary keys.
            /// </summary>
            public string Key { get; set; }
            public Nito.AsyncEx.AsyncLock AsyncLock { get; set; }
            /// <summary>
            /// 最后一次锁的时间
            /// </summary>
            public DateTime UpdateDateTime { get; set; }
        }
    }
}
