/*
 * Raises events of an object from outside by reading the delegate field that shares the event's
 * name, and can also route every event of an object to one callback. Bind, or the first
 * DynamicInvoke for a name, caches that name's FieldInfo in _eventFieldDic. DynamicInvoke then
 * reads the field's current delegate and invokes it. Register subscribes EventExecuteEvent to each
 * event, which hands the sender's text and the args to EventExecuteAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using NLog;

namespace CyneVik;

public class EventTriggerHelper
{
    private static ILogger log = LogManager.GetLogger("事件");

    /// <summary>
    /// Maps an event name to its delegate field. Bind stores null when no field has that name, and
    /// IsExistEvent still reports such a name as present.
    /// </summary>
    private Dictionary<string, FieldInfo> _eventFieldDic = new();


    public void Bind(object target, Action<EventInfo>? action = null)
    {
        var type = target.GetType();
        Bind(type, action);
    }

    public void Bind(Type targetType, Action<EventInfo>? action = null)
    {
        // Interface events are collected only when the type itself reports none. A type with at
        // least one event of its own skips them.
        var eventInfos = targetType.GetEvents().ToList();
        if (eventInfos.Count <= 0)
        {
            eventInfos.AddRange(targetType.GetInterfaces().SelectMany(s => s.GetEvents()).ToList());
        }

        foreach (var eventInfo in eventInfos)
        {
            if (action != null)
            {
                action.Invoke(eventInfo);
            }

            // GetField searches targetType with these flags, so a field that is private to a base
            // class is not found and the entry becomes null.
            var fieldInfo = targetType.GetField(eventInfo.Name,
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
            if (fieldInfo != null)
            {
                _eventFieldDic[eventInfo.Name] = fieldInfo;
            }
            else
            {
                _eventFieldDic[eventInfo.Name] = null;
            }
        }
    }

    public Action<string, EventArgs>? EventExecuteAction { get; set; }

    public void Register(Type targetType, object target)
    {
        var eventInfos = targetType.GetEvents().ToList();
        if (eventInfos.Count <= 0)
        {
            eventInfos.AddRange(targetType.GetInterfaces().SelectMany(s => s.GetEvents()).ToList());
        }

        foreach (var eventInfo in eventInfos)
        {
            // Every event is bound to this instance's EventExecuteEvent. Binding only succeeds
            // when the event's handler type accepts (object, EventArgs)-compatible parameters.
            var del = Delegate.CreateDelegate(eventInfo.EventHandlerType, this,
                GetType().GetMethod("EventExecuteEvent"));
            eventInfo.AddEventHandler(target, del);
        }
    }

    public void Register(object target)
    {
        Register(target.GetType(), target);
    }

    public void EventExecuteEvent(object sender, EventArgs e)
    {
        // The callback gets the sender's ToString text, or null for a null sender. The event's
        // name is not passed.
        EventExecuteAction?.Invoke(sender?.ToString(), e);
    }


    public bool IsExistEvent(string name)
    {
        return _eventFieldDic.ContainsKey(name);
    }

    public void DynamicInvoke(object target, EventInfo eventInfo, object sender, object obj)
    {
        DynamicInvoke(target, eventInfo.Name, sender, obj);
    }


    public void DynamicInvoke(object target, string eventName, object sender, object obj)
    {
        try
        {
            // Names that Bind never saw are looked up here on first use. A name with no matching
            // field is not cached, so every later call repeats the lookup and then returns
            // silently.
            if (!_eventFieldDic.ContainsKey(eventName))
            {
                var targetType = target.GetType();
                var targetTypeEventFieldInfo = targetType.GetField(eventName,
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
                if (targetTypeEventFieldInfo != null)
                {
                    _eventFieldDic[eventName] = targetTypeEventFieldInfo;
                }
            }

            if (!_eventFieldDic.ContainsKey(eventName))
            {
                return;
            }

            var del = _eventFieldDic[eventName].GetValue(target) as Delegate;
            if (del == null)
            {
                return;
            }

            // Every handler in the invocation list receives (sender, obj). A handler type that
            // does not take exactly those two arguments throws, and the catch below logs it.
            del.DynamicInvoke(sender, obj);
        }
        catch (Exception ex)
        {
            // Every exception, including one thrown inside a handler, ends here and is logged with
            // obj serialized to JSON, so callers never see failures.
            log.Error(ex, "动态执行事件" + eventName + "," + JsonConvert.SerializeObject(obj));
        }
    }

    /// <summary>
    /// Works like the overload above, except that objFunc builds the argument from the field. It
    /// also skips null cache entries left by Bind, and objFunc is not called when the field or its
    /// delegate is null.
    /// </summary>
    public void DynamicInvoke(object target, string eventName, object sender, Func<FieldInfo, object> objFunc)
    {
        try
        {
            if (!_eventFieldDic.ContainsKey(eventName))
            {
                var targetType = target.GetType();
                var targetTypeEventFieldInfo = targetType.GetField(eventName,
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
                if (targetTypeEventFieldInfo != null)
                {
                    _eventFieldDic[eventName] = targetTypeEventFieldInfo;
                }
            }

            if (!_eventFieldDic.ContainsKey(eventName))
            {
                return;
            }

            if (_eventFieldDic[eventName] == null)
            {
                return;
            }

            var del = _eventFieldDic[eventName].GetValue(target) as Delegate;
            if (del == null)
            {
                return;
            }

            del.DynamicInvoke(sender, objFunc(_eventFieldDic[eventName]));
        }
        catch (Exception ex)
        {
            log.Error(ex, "事件触发.");
        }
    }
}
