/*
 * Routes every public event of an object to one callback that also receives the event's name.
 * Handle creates one private EventCommonHandleData per event, stores the name in it, and
 * subscribes its MyHandler through a delegate of that event's own handler type.
 */
using System;
using System.Reflection;

namespace CyneVik;

public class EventCommonHandleHelper
{
    public static void Handle(object target, Action<string, object, EventArgs>? eventHandle)
    {
        var eventInfos = target.GetType().GetEvents();
        foreach (var item in eventInfos)
        {
            // Each event gets its own instance so the names stay apart; one shared instance would
            // report the last name for every event.
            var eventCommonHandleData = new EventCommonHandleData(eventHandle);

            eventCommonHandleData.MethodName = item.Name;

            var myHandlerInfo = eventCommonHandleData.GetType().GetMethod("MyHandler");
            if (myHandlerInfo == null)
            {
                continue;
            }

            var del = Delegate.CreateDelegate(item.EventHandlerType, eventCommonHandleData, myHandlerInfo);

            item.AddEventHandler(target, del);
        }
    }

    private class EventCommonHandleData
    {
        private readonly Action<string, object, EventArgs>? _eventHandle;

        public EventCommonHandleData(Action<string, object, EventArgs>? eventHandle)
        {
            _eventHandle = eventHandle;
        }

        public string MethodName { get; set; }

        public void MyHandler(object sender, EventArgs e)
        {
            _eventHandle?.Invoke(MethodName, sender, e);
        }
    }
}
