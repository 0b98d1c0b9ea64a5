// Stand-in for the host product's monitor, logic and event manager libraries: only what the
// collector uses. What they are handed is written to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DLibCommon.Row;

namespace Monitorop.MonitorData
{
    public enum MessageType
    {
        Information,
        INFO,
        Error
    }

    public enum MessageSource
    {
        SQLCollector
    }

    public class Message
    {
        public string JobId { get; set; }
        public string LogName { get; set; }
        public string Machine { get; set; }
        public string MessageText { get; set; }
        public DateTime TimeStamp { get; set; }
        public MessageType Type { get; set; }
        public MessageSource Source { get; set; }
    }

    public class ServerMessageInfo
    {
        public string Machine { get; set; }
        public long ArchivedMessagesCount { get; set; }
        public long MessagesCount { get; set; }
        public long MessagesRejected { get; set; }
        public MessageSource Source { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class MachineStats
    {
        public string Machine { get; set; }
        public string LogName { get; set; }
        public long UnclassifiedMessages { get; set; }
        public long ScannedMessages { get; set; }
        public bool IsScanning { get; set; }
        public bool LastScanSucceded { get; set; }
        public DateTime LastScanDate { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}

namespace Monitorop
{
    public static class MonitorDataManager
    {
        /// <summary>Writes the notification as "monitor Type: Member=value, ...".</summary>
        public static void AddNotificationObject(object notification)
        {
            Console.WriteLine("monitor {0}: {1}", notification.GetType().Name,
                String.Join(", ", notification.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(notification, null))));
        }
    }
}

namespace Logic
{
    public static class LogicProcessor
    {
        /// <summary>Hands the packet on without waiting; each row that holds values is written as one line.</summary>
        public static void ProcessEventsAsync(List<DRow> rows)
        {
            new Thread(() =>
            {
                foreach (DRow row in rows.Where(r => r.HasValues))
                {
                    Console.WriteLine("row {0}", row);
                }
            }).Start();
        }
    }
}

namespace EvtMgrs
{
    public class EventsMessagesEncryptionManager
    {
    }

    public static class EvtManagers
    {
        public static EventsMessagesEncryptionManager GetEvtEncryptionMgr()
        {
            return new EventsMessagesEncryptionManager();
        }
    }
}
