/*
 * Recycles instances of T through a thread-safe bag: Allocate reuses a freed instance or calls the
 * factory, and Free returns one without any duplicate check.
 */
using System;
using System.Collections.Concurrent;

namespace CyneVik.Data;

/// <summary>
/// 通用对象池
/// </summary>
public class CommonObjectPool<T> where T : class
{
    private readonly ConcurrentBag<T> _items = new();
    private readonly Func<T> _factory;

    public CommonObjectPool(Func<T> factory)
    {
        _factory = factory;
    }

    public T Allocate()
    {
        return _items.TryTake(out var item) ? item : _factory();
    }

    public void Free(T item)
    {
        _items.Add(item);
    }
}
