/*
 * Keeps a process-wide registry of pooled wait handles keyed by string, so one caller can wait on
 * a key while another signals it. Get returns the existing handle or takes a new one from the
 * shared pool, Set signals only a key that already exists, and Remove hands the handle back to the
 * pool. Each WaitOne variant gets the handle, runs the callback and removes the key in finally, so
 * a key lasts for one wait.
 */
using System;
using System.Collections.Concurrent;
using NLog;
using CyneVik.Data;

namespace CyneVik;

public class EventWaitHandleHelper
{
    private static readonly ConcurrentDictionary<string, MyAsyncEventWaitHandle> _events = new();
    private static readonly CommonObjectPool<MyAsyncEventWaitHandle> objectPoolEventWaitHandles = new(() => new MyAsyncEventWaitHandle());
    private static readonly ILogger _log = LogManager.GetLogger("事件等待");

    public static MyAsyncEventWaitHandle Get(string key)
    {
        if (_events.TryGetValue(key, out var eventHandle))
        {
            return eventHandle;
        }

        var item = objectPoolEventWaitHandles.Allocate();
        item.Reset();
        // Another thread may add the same key between the lookup and TryAdd. The losing thread
        // returns its item to the pool and retries, so both threads end up with one handle.
        if (!_events.TryAdd(key, item))
        {
            objectPoolEventWaitHandles.Free(item);
            return Get(key);
        }

        return item;
    }

    public static void Set(string key)
    {
        // A Set for a key that no one has created yet does nothing, so the signal is not stored
        // for a later Get.
        if (IsExist(key))
        {
            Get(key).Set();
        }
    }

    public static void Remove(string key)
    {
        if (_events.TryRemove(key, out var item))
        {
            objectPoolEventWaitHandles.Free(item);
        }
    }

    public static bool IsExist(string key)
    {
        return _events.TryGetValue(key, out _);
    }

    public static void WaitOne(string key, Action<MyAsyncEventWaitHandle> callback)
    {
        var eventHandle = Get(key);
        try
        {
            if (callback == null)
            {
                return;
            }

            callback.Invoke(eventHandle);
        }
        finally
        {
            Remove(key);
        }
    }

    /// <summary>
    /// An exception from the callback is logged with the key and becomes default(T). Removal still
    /// happens afterwards.
    /// </summary>
    public static T WaitOneStruct<T>(string key, Func<MyAsyncEventWaitHandle, T> callback) where T : struct
    {
        var eventHandle = Get(key);
        try
        {
            return callback(eventHandle);
        }
        catch (Exception ex)
        {
            _log.Error(ex, key);
            return default;
        }
        finally
        {
            Remove(key);
        }
    }


    public static T? WaitOne<T>(string key, Func<MyAsyncEventWaitHandle, T> callback)
    {
        var eventHandle = Get(key);
        try
        {
            return callback(eventHandle);
        }
        catch (Exception ex)
        {
            _log.Error(ex, key);
            return default;
        }
        finally
        {
            Remove(key);
        }
    }
}
