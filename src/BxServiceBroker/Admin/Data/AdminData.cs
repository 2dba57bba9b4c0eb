/*
 * Plain data types that carry the broker's admin and status information: installed modules,
 * requests in progress, ended-request log entries, per-action statistics, configured databases,
 * and an overall status that gathers the databases and modules into lists. Only ActionTaskInfo and
 * RequestLogEntry hold behaviour. A task keeps the thread it was created with so that it can be
 * reached later, and a log entry can give a copy stripped of its payloads for listings.
 */
using BxServiceBrokerWebAPIBase;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BxServiceBroker.Admin.Data
{
    public class ModuleInfo
    {
        public string ModuleName { get; set; }
        public string RunStatus { get; set; }
        public string Version { get; set; }
        public byte[] InstallerPackageData { get; set; }
    }

    public class ActionTaskInfo : IActionTaskInfoAccess
    {
        /// <summary>
        /// Set once by the constructor; TaskFilter passes the thread that is current when the
        /// action starts.
        /// </summary>
        protected Thread myThread;

        public ActionTaskInfo(Thread thread)
        {
            myThread = thread;
        }

        /// <summary>
        /// A new GUID string per request, unlike the sequential number in RequestLogEntry.ID.
        /// </summary>
        public string ID { get; set; }
        public string Module { get; set; }
        public string Page { get; set; }
        public DateTime Start { get; set; }
        public int ElapsedMilliseconds { get; set; }
        public string Exception { get; set; }
        public string Input { get; set; }
        public string Output { get; set; }

        /// <summary>
        /// The thread that runs the request.
        /// </summary>
        public Thread GetThread()
        {
            return myThread;
        }
    }

    public class RequestLogEntry
    {
        public int ID { get; set; }
        public string Module { get; set; }
        public string Page { get; set; }
        public DateTime Start { get; set; }
        public int ElapsedMilliseconds { get; set; }
        public string Exception { get; set; }
        public string Input { get; set; }
        public string Output { get; set; }

        public RequestLogEntry CloneWithoutDetails()
        {
            // MemberwiseClone copies every property, so the copy keeps ID, timings and Exception.
            // Only the copy's Input and Output are cleared and the stored entry keeps its
            // payloads, which is why GetLog by ID still returns them in the tests.
            RequestLogEntry entry = (RequestLogEntry)MemberwiseClone();
            entry.Input = null;
            entry.Output = null;
            return entry;
        }
    }

    public class RequestStatistics
    {
        public string Module { get; set; }
        public string ControllerMethod { get; set; }
        public double TotalProcessingTimeMillis { get; set; }
        public int TotalNumberOfCalls { get; set; }
        public int ErrorCount { get; set; }
        public double AverageProcessingTimeMillis { get; set; }
    }

    public class DatabaseInfo
    {
        public string DatabaseName { get; set; }
        public string SAPUsername { get; set; }
        public string SQLUsername { get; set; }
        public string Server { get; set; }
        public string CompanyName { get; set; }
    }

    public class StatusInfo
    {
        public string ServerVersion { get; set; }
        public string Status { get; set; }
        public int UptimeSeconds { get; set; }
        public DateTime ServerStartedAt { get; set; }
        public int RequestsServed { get; set; }
        public int RequestAvgTimeMillis { get; set; }
        public string LoadedModules { get; set; }
        public string DefaultDatabase { get; set; }
        public List<DatabaseInfo> Databases { get; set; }
        public List<ModuleInfo> Modules { get; set; }
    }
}
