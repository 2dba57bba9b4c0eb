/*
 * Loads the module assemblies listed in the broker configuration, initializes them against a
 * shared Unity container and tracks request activity for the admin pages. Initialize must run
 * first: it resolves the request logger, records search directories, loads each module file and
 * calls each exported type's Initialize method, collecting per-module status and any access
 * checkers. TaskStarted and TaskEnded bracket each request, feeding the running-task list, the
 * static totals, the request log and the per-page statistics. The status, log and statistics
 * methods then read from these. Module install and removal only change configuration, and loaded
 * assemblies stay as they are.
 */
using BxServiceBroker.Admin.Data;
using BxServiceBrokerWebAPIBase;
using Unity;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web.Http.Controllers;

namespace BxServiceBroker
{
    /// <summary>
    /// Class that handles the loading and initializing of modules.
    /// </summary>
    public class ModuleManager : IModuleManager
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        protected const string DEFAULTWEBAPIDLLSUFFIX = ".webapi.dll";
        protected const string DEFAULTDLLSUFFIX = ".dll";
        protected const string MODULESSUBDIR = "Modules";
        
        /// <summary>
        /// Gets the assembly instances for the modules loaded by this module manager.
        /// </summary>
        public List<Assembly> Assemblies { get; private set; }

        /// <summary>
        /// Gets the list of names for the modules loaded by this module manager.
        /// </summary>
        public List<String> Modules { get { return BrokerConfiguration.Me.ModuleList; } }

        /// <summary>
        /// Static, so it is shared by every instance; the constructor resets both totals.
        /// </summary>
        public static int myRequestsServed;
        public static double myTotalTime;
        protected RequestLogger myRequestLogger;
        public Dictionary<string, BxServiceBroker.Admin.Data.RequestStatistics> myRequestStatistics;

        public int RequestsServed { get { return myRequestsServed; } }
        /// <summary>
        /// Integer average, truncated: 3 requests totalling 250 ms give 83, and with no requests
        /// the result is 0 instead of a division by zero.
        /// </summary>
        public int RequestsAvgMillis { get { return (int)(myRequestsServed == 0 ? 0 : myTotalTime / myRequestsServed); } }


        protected DateTime myStartTime;
        protected BxServiceLib.Configuration.ServiceEntry myServiceEntry;
        protected List<string> myAssemblyDirs;
        protected const string USERDATASUBDIR = @"BX\BX Service Broker";
        protected BxServiceLib.Configuration.BxServiceConfigurationManager myServiceConfigurationManager;
        protected List<BxServiceBroker.Admin.Data.ModuleInfo> myModuleInfo;
        /// <summary>
        /// Keyed by the assembly full name of the checker type; modules without an entry pass every
        /// license check.
        /// </summary>
        protected Dictionary<string, IWebAPIModuleAccessChecker> myLicenseCheckers;
        protected ServicesContainer myServices;
        /// <summary>
        /// Also serves as the lock object guarding the running-task list and the per-page
        /// statistics updated in TaskEnded.
        /// </summary>
        protected List<BxServiceBroker.Admin.Data.ActionTaskInfo> myRunningTasks;
        private BxServiceBrokerMain.RunParameters myRunParams;

        public ModuleManager()
        {
            myRequestsServed = 0;
            myTotalTime = 0;
            myStartTime = DateTime.Now;
            myRunningTasks = new List<ActionTaskInfo>();
            myRequestStatistics = new Dictionary<string, BxServiceBroker.Admin.Data.RequestStatistics>();
            myModuleInfo = new List<BxServiceBroker.Admin.Data.ModuleInfo>();
        }


        public static string GetVersionStringFromAssembly(Assembly ass)
        {
            Version v = ass.GetName().Version;
            if (v.Major > 5)
            {
                return String.Format("{0:D2}.{1:D2}.{2:D5}.{3:D5}", v.Major, v.Minor, v.Build, v.Revision);
            }
            else
            {
                DateTime retval = new DateTime(2000, 1, 1).Add(new TimeSpan(TimeSpan.TicksPerDay * v.Build + 2 * TimeSpan.TicksPerSecond * v.Revision));
                if (v.Build == 0) return v.ToString(3);
                else return String.Format("{0} ({1})", v.ToString(3), retval.ToString("yyyy-MM-dd"));
            }
        }
        /// <summary>
        /// Initializes all the modules that are managed by this module manager.
        /// </summary>
        /// <param name="container">The IUnityContainer instance to be passed to the modules to store 
        /// classes loaded and used by each module.</param>
        public void Initialize(IUnityContainer container, BxServiceLib.Configuration.BxServiceConfigurationManager bxServiceConfigurationManager,
            BxServiceLib.Configuration.ServiceEntry serviceEntry)
        {
            myRequestLogger = container.Resolve<RequestLogger>();
            myServiceConfigurationManager = bxServiceConfigurationManager;
            myServiceEntry = serviceEntry;
            Logger.Info("Initializing modules...");
            Assemblies = new List<Assembly>();
            myLicenseCheckers = new Dictionary<string, IWebAPIModuleAccessChecker>();
            // Directories added to myAssemblyDirs are kept for GetAssemblyDirectories; the
            // executable directory and the per-machine Modules directory always come first.
            string exedir = System.IO.Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location);
            string basedir = System.IO.Path.Combine(BxServiceLib.Base.Util.GetCommonApplicationDataPath(USERDATASUBDIR, true), MODULESSUBDIR);
            Logger.Info("Module base directory: {0}", basedir);
            myAssemblyDirs = new List<string>();
            myAssemblyDirs.Add(exedir);
            myAssemblyDirs.Add(basedir);
            foreach (string module in BrokerConfiguration.Me.ModuleList)
            {
                // Empty entries are skipped without any status record.
                if (String.IsNullOrEmpty(module)) continue;
                string mod = module;
                string customdir = null;
                // An entry holding a path is split into directory and file name; it is looked up
                // in that directory instead of the executable directory, and the directory joins
                // the search list.
                if (mod.Contains(Path.DirectorySeparatorChar)) { customdir = Path.GetDirectoryName(mod); mod = Path.GetFileName(mod); }
                BxServiceBroker.Admin.Data.ModuleInfo mi = new BxServiceBroker.Admin.Data.ModuleInfo();
                Logger.Info("Module: " + mod);
                mi.ModuleName = mod;
                mi.RunStatus = "OK";
                mi.Version = "";
                string xmod = mod;
                string sourcedir = exedir;
                if (customdir != null)
                {
                    sourcedir = customdir;
                    if (!myAssemblyDirs.Contains(sourcedir)) myAssemblyDirs.Add(sourcedir);
                }
                // Lookup falls back from the executable or custom directory to the Modules
                // directory, then to a subdirectory named after the module.
                if (!System.IO.File.Exists(Path.Combine(sourcedir, xmod)))
                {
                    sourcedir = basedir;
                    if (!System.IO.File.Exists(Path.Combine(sourcedir, xmod)))
                    {   // not in default assembly dir either... may be 
                        // 1) a module that doesn't use .WebAPI.dll but is nevertheless good
                        // OR
                        // 2) a module that does use .WebAPI.dll
                        string withoutversionpart = Path.GetFileNameWithoutExtension(xmod);
                        // The subdirectory name is the file name up to its first dot once the last
                        // extension is dropped: "A.B.C" becomes "A.B" and then "A".
                        if (withoutversionpart.Contains('.')) withoutversionpart = withoutversionpart.Substring(0, withoutversionpart.IndexOf('.'));
                        sourcedir = Path.Combine(basedir, withoutversionpart);
                        // The suffix checks run in order and both may apply, because the second
                        // tests whatever name the first left: "Name" can become "Name.webapi.dll",
                        // and ".dll" is then appended only if that longer file exists.
                        if (System.IO.File.Exists(Path.Combine(sourcedir, xmod + DEFAULTWEBAPIDLLSUFFIX))) // check first for those that use WebAPI.dll
                        {
                            xmod += DEFAULTWEBAPIDLLSUFFIX;
                        }
                        if (System.IO.File.Exists(Path.Combine(sourcedir, xmod + DEFAULTDLLSUFFIX)))
                        {
                            xmod += DEFAULTDLLSUFFIX;
                        }
                        if (!System.IO.File.Exists(Path.Combine(sourcedir, xmod)))
                        {
                            // A module found nowhere still gets a status record carrying this
                            // message, and is then skipped.
                            string errormsg = String.Format("Module file not found: {0} search directories={1}", xmod, basedir + ";" + sourcedir);
                            mi.RunStatus = errormsg;
                            Logger.Error(errormsg);
                            myModuleInfo.Add(mi);
                            continue;
                        }
                        if (!myAssemblyDirs.Contains(sourcedir)) myAssemblyDirs.Add(sourcedir);
                    }
                }
                string filename = Path.Combine(sourcedir, xmod);
                try
                {
                    // The version is recorded before module initialization, so a module whose
                    // initialization throws keeps its version in the status record but is not
                    // added to Assemblies.
                    Assembly ass = Assembly.LoadFrom(filename);
                    mi.Version = GetVersionStringFromAssembly(ass);
                    Initialize(ass, container, bxServiceConfigurationManager, serviceEntry);
                    Assemblies.Add(ass);
                }
                catch (Exception ex)
                {
                    string runStatus = String.Format("Module load error. Module={0} Error={1}", mod, ex.ToString());
                    mi.RunStatus = runStatus;
                    Logger.Error(runStatus);
                }
                myModuleInfo.Add(mi);
            }
            Logger.Info("Initialization done");
        }

        protected void Initialize(Assembly ass, IUnityContainer container,
            BxServiceLib.Configuration.BxServiceConfigurationManager bxServiceConfigurationManager,
            BxServiceLib.Configuration.ServiceEntry serviceEntry)
        {
            foreach (Type type in ass.GetExportedTypes())
            {
                // Any exported type with a public method named Initialize is treated as a module
                // entry point. It is created with its parameterless constructor and called with
                // the container and the databases configured for this service, so that method must
                // accept exactly those two arguments; otherwise the call throws, and the caller
                // reports a load error.
                MethodInfo m = type.GetMethod("Initialize");
                if (m != null)
                {
                    object instance = Activator.CreateInstance(type);
                    object[] parameters = new object[] { container, BxServiceLib.Configuration.DatabaseEntry.FromList(bxServiceConfigurationManager.GetDatabasesForService(serviceEntry.ID)) };
                    m.Invoke(instance, parameters);

                    if( instance is IWebAPIModuleAccessChecker )
                    {
                        // A second checker from the same assembly makes Add throw on the duplicate
                        // key, and the caller then reports the module as a load error.
                        myLicenseCheckers.Add(instance.GetType().Assembly.FullName, (IWebAPIModuleAccessChecker) instance);
                    }
                }
            }
        }

        public bool CheckLicense(string module, IActionTaskInfoAccess ti)
        {
            // The module argument must be an assembly full name to match the keys stored in
            // Initialize.
            if (myLicenseCheckers.ContainsKey(module))
            {
                return myLicenseCheckers[module].CheckAccess(ti);
            }
            else return true;
        }

        public void RemoveModule(string module)
        {
            Logger.Info("Module remove started... ({0})", module);
            // Only unregisters the module from configuration; an assembly already loaded and its
            // status record remain in this manager.
            BrokerConfiguration.Me.UnregisterInstalledModule(module);
            Logger.Info("Module removed");
        }

        public void InstallModule(BxServiceBroker.Admin.Data.ModuleInfo module)
        {
            // The installer's returned name overwrites ModuleName on the passed object. The new
            // status record asks for a restart, because modules are loaded only by Initialize.
            module.ModuleName = BxServiceBroker.Broker.BxSBModuleInstaller.InstallModule2(module.InstallerPackageData);
            myModuleInfo.Add(new BxServiceBroker.Admin.Data.ModuleInfo()
            {
                ModuleName = module.ModuleName,
                RunStatus = "RESTARTNEEDED",
                Version = "?"
            }) ;
        }

        internal void IncreaseRequestStats(double milliSecs)
        {
            myRequestsServed++;
            myTotalTime += milliSecs;
        }

        public void SetServices(ServicesContainer servicesContainer)
        {
            myServices = servicesContainer;
        }

        public ServicesContainer GetServices()
        {
            return myServices;
        }

        public IList<BxServiceBroker.Admin.Data.ActionTaskInfo> RunningTasks {
            get
            {
                lock (myRunningTasks)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while tasks
                    // start and end.
                    return new List<ActionTaskInfo>(myRunningTasks.ToArray());
                }
            }
        }

        internal void TaskStarted(BxServiceBroker.Admin.Data.ActionTaskInfo ti)
        {
            lock (myRunningTasks)
            {
                myRunningTasks.Add(ti);
            }
        }

        protected bool IsAdminPage(BxServiceBroker.Admin.Data.ActionTaskInfo ti)
        {
            // Case-insensitive prefix check, so "Admin_Status" counts as an admin page.
            return ti.Page.ToLower().StartsWith("admin_");
        }
        internal void TaskEnded(BxServiceBroker.Admin.Data.ActionTaskInfo ti)
        {
            lock (myRunningTasks)
            {
                DateTime now = DateTime.Now;
                // Elapsed time since the task started; it is counted in the overall totals for
                // every task, admin pages included.
                double millisecs = (now - ti.Start).TotalMilliseconds;
                ti.ElapsedMilliseconds = (int)millisecs;
                IncreaseRequestStats(millisecs);
                myRunningTasks.Remove(ti);
                // Admin pages are kept out of the request log and the per-page statistics.
                if (!IsAdminPage(ti))
                {
                    myRequestLogger.LogAccess(ti, now, millisecs);
                    UpdateStatistics(ti, millisecs);
                }
            }
        }

        private void UpdateStatistics(ActionTaskInfo ti, double elapsedmillisecs)
        {
            // The first call for a page creates its entry. Statistics are keyed by page alone, so
            // the module recorded is the one from that first call.
            if (!myRequestStatistics.ContainsKey(ti.Page)) myRequestStatistics.Add(ti.Page, new Admin.Data.RequestStatistics
            {
                Module = ti.Module,
                ControllerMethod = ti.Page
            });
            var v = myRequestStatistics[ti.Page];
            v.TotalProcessingTimeMillis += elapsedmillisecs;
            v.TotalNumberOfCalls++;
            if( !string.IsNullOrEmpty(ti.Exception)) v.ErrorCount++;
            // Running mean: calls of 100 ms and 300 ms give 200 ms.
            v.AverageProcessingTimeMillis = (v.TotalProcessingTimeMillis / v.TotalNumberOfCalls);
        }

        public IList<BxServiceBroker.Admin.Data.RequestLogEntry> GetLogsReverseOrder(int limit)
        {
            // Reverses the logger's order so the last entries come first, with details stripped;
            // Take caps the count, and a limit of zero or less gives an empty list.
            return myRequestLogger.RequestLog.Select(item => item.CloneWithoutDetails()).Reverse().Take(limit).ToList();
        }

        public List<Admin.Data.RequestStatistics> GetPageStatitics()
        {
            return myRequestStatistics.Values.ToList();
        }

        public int UptimeSeconds
        {
            get { return (int)(DateTime.Now - myStartTime).TotalSeconds; }
        }

        public bool LogInputOutputData { get; set; }

        public RequestLogEntry GetLog(int id)
        {
            // Returns null when no entry has that id.
            return myRequestLogger.RequestLog.FirstOrDefault(x => x.ID == id);

        }

        public BxServiceBroker.Admin.Data.StatusInfo GetStatusInfo()
        {
            BxServiceBroker.Admin.Data.StatusInfo si = new BxServiceBroker.Admin.Data.StatusInfo()
            {
                ServerVersion = GetVersionStringFromAssembly(System.Reflection.Assembly.GetExecutingAssembly()),
                Status = "Running",
                UptimeSeconds = UptimeSeconds,
                ServerStartedAt = myStartTime,
                RequestsServed = RequestsServed,
                RequestAvgTimeMillis = RequestsAvgMillis,
                LoadedModules = String.Join(", ", Modules.ToArray())
            };

            si.Databases = new List<Admin.Data.DatabaseInfo>();
            // Database details are added only when a service entry was supplied to Initialize.
            if (myServiceEntry != null)
            {
                var databases = myServiceConfigurationManager.GetDatabasesForService(myServiceEntry.ID);
                si.DefaultDatabase = myServiceConfigurationManager.GetConfigurationForService(myServiceEntry.ID).DefaultDatabase;

                foreach (BxServiceLib.Configuration.DatabaseEntry de in databases)
                {
                    si.Databases.Add(new Admin.Data.DatabaseInfo()
                    {
                        DatabaseName = de.DatabaseName,
                        SAPUsername = de.SAPUsername,
                        SQLUsername = de.SQLUser,
                        Server = de.Server,
                        CompanyName = de.CompanyName
                    });
                }
            }
            // The module status list itself is handed out, not a copy, so later installs show up
            // in it.
            si.Modules = myModuleInfo;

            return si;
        }

        /// <summary>
        /// Use this to get assembly search directories when reading embedded dll resources.
        /// </summary>
        /// <returns></returns>
        public List<String> GetAssemblyDirectories()
        {
            return myAssemblyDirs;
        }

        /// <summary>
        /// Requests abort action for task passing the current thread in so that it can be aborted.
        /// </summary>
        /// <param name="id"></param>
        public void KillTaskByID(string id)
        {
            // Enumerates the snapshot from RunningTasks, so tasks ending during the kill don't
            // disturb the loop; every task with that id is killed.
            foreach (BxServiceBroker.Admin.Data.ActionTaskInfo tinfo in RunningTasks)
            {
                if (tinfo.ID == id)
                {
                    KillTask(tinfo);
                }
            }
        }

        public void KillTask(ActionTaskInfo task)
        {
            // Interrupt takes effect only when the thread blocks in a wait, sleep or join, which
            // is why a timed join and an abort follow it.
            task.GetThread().Interrupt();
            if (!task.GetThread().Join(2000))
            {   // the task did not finish itself within two seconds, so abort its thread
                task.GetThread().Abort();
            }

        }

        public bool CheckPassword(string userPwd)
        {
            try
            {
                // administative password checking...
                var param = myServiceConfigurationManager.ServiceConfig.GlobalParameters.Find(i => i.Name == PARAM_ADMINPWD);
                // With no ADMINPWD parameter every password is accepted; with an empty stored
                // value only an empty password passes.
                if (param == null || (String.IsNullOrEmpty(param.Value) && String.IsNullOrEmpty(userPwd))) return true; // Password is not set
                if (String.IsNullOrEmpty(userPwd)) return false; // Someone tries to login with no password...
                // The caller sends the password as Base64 of its UTF-8 text; invalid Base64
                // throws, ends in the catch and returns false.
                byte[] pwdbytes = Convert.FromBase64String(userPwd);
                string pwddecoded = Encoding.UTF8.GetString(pwdbytes);
                if (param == null || String.IsNullOrEmpty(param.Value)) return false; // pwd given but none set
                string realpwd = param.Value;
                // A stored value prefixed "*ENC*" is decoded after the prefix is removed; the
                // comparison that follows is exact and case-sensitive.
                if (realpwd.StartsWith("*ENC*")) realpwd = BxLibCore.TXStringEncoder.Decode(realpwd.Remove(0, "*ENC*".Length));
                return realpwd == pwddecoded;
            }
            catch (Exception)
            {
                return false; // bad input
            }
        }

        protected const string PARAM_ADMINPWD = "ADMINPWD";
    }

    /// <summary>
    /// Serialized from XML whose root element is named Module.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("Module")]
    public class ModulePackageInfo
    {
        /// <summary>
        /// This is the old <Module> element inside the old XML. now we use it to store the initial name for .ini file in .json package format
        /// </summary>
        public string ModuleName { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
