/*
 * Appends one entry per ended request and writes a matching line to NLog.
 */
using BxServiceBroker.Admin.Data;
using NLog;
using System;
using System.Collections.Generic;

namespace BxServiceBroker
{
    /// <summary>
    /// Keeps the log of ended requests, oldest first.
    /// </summary>
    public class RequestLogger
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        public List<RequestLogEntry> RequestLog { get; } = new List<RequestLogEntry>();

        public void LogAccess(ActionTaskInfo ti, DateTime time, double millis)
        {
            // IDs count up from 1 by list position, so the third entry gets 3 and ID minus one
            // indexes the list while nothing is removed. The (int) cast truncates, so 12.9 ms is
            // stored as 12.
            RequestLog.Add(new RequestLogEntry()
            {
                ID = RequestLog.Count + 1,
                Module = ti.Module,
                Page = ti.Page,
                Start = ti.Start,
                ElapsedMilliseconds = (int)millis,
                Exception = ti.Exception,
                Input = ti.Input,
                Output = ti.Output
            });
            Logger.Info("{0} {1} {2} ms", time, ti.Page, (int)millis);
        }
    }
}
