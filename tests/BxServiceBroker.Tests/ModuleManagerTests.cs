/*
 * Tests ModuleManager directly, without HTTP: loading listed modules, version strings, status, the
 * admin password, task counting and logging, and installing and removing packages. Each manager is
 * set up from the first service in ServiceConfiguration.xml and from the shared
 * BrokerConfiguration.Me module list, which NewModuleManager overwrites first. The expected
 * database values come from that file.
 */
using BxServiceBroker.Admin.Data;
using BxServiceLib.Configuration;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Unity;
using Xunit;

namespace BxServiceBroker.Tests
{
    public class ModuleManagerTests
    {
        /// <summary>
        /// Built anew for each test, so rows that add parameters don't affect one another.
        /// </summary>
        private BxServiceConfigurationManager myConfiguration = new BxServiceConfigurationManager(new BxServiceBrokerMain.RunParameters().ConfigFile);

        private ModuleManager NewModuleManager(IUnityContainer container, params string[] modules)
        {
            BrokerConfiguration.Me.ModuleList.Clear();
            BrokerConfiguration.Me.ModuleList.AddRange(modules);
            ModuleManager manager = new ModuleManager();
            manager.Initialize(container, myConfiguration, myConfiguration.ServiceConfig.Services[0]);
            return manager;
        }

        [Fact]
        public void InitializeLoadsListedModulesAndRecordsMissingOnes()
        {
            IUnityContainer container = new UnityContainer();
            ModuleManager manager = NewModuleManager(container, typeof(TestModule).Assembly.Location, "Missing.Module");
            ModuleInfo[] modules = manager.GetStatusInfo().Modules.ToArray();
            // Modules appear in listed order, and the missing one still gets an entry whose
            // RunStatus explains the failure.
            Assert.Equal("OK", modules[0].RunStatus);
            Assert.NotEmpty(modules[0].Version);
            Assert.StartsWith("Module file not found", modules[1].RunStatus);
            // The test module receives the same container and the service's databases keyed by
            // database name.
            Assert.Same(container, TestModule.Container);
            Assert.Equal("manager", TestModule.Databases["SBODEMO"].SAPUsername);
        }

        [Theory]
        [InlineData("6.1.2.3", "06.01.00002.00003")]
        [InlineData("1.2.0.0", "1.2.0")]
        [InlineData("1.2.10.30", "1.2.10 (2000-01-11)")]
        public void VersionStringFromAssembly(string version, string expected)
        {
            // A dynamic in-memory assembly with only its version set. The rows fix the exact
            // strings returned, including zero padding in the first row and a dropped trailing
            // part in the second.
            AssemblyBuilder ass = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Versioned") { Version = new Version(version) }, AssemblyBuilderAccess.Run);
            Assert.Equal(expected, ModuleManager.GetVersionStringFromAssembly(ass));
        }

        [Fact]
        public void StatusInfoNamesModulesAndServiceDatabases()
        {
            StatusInfo si = NewModuleManager(new UnityContainer(), "Missing.Module").GetStatusInfo();
            Assert.Equal("Running", si.Status);
            Assert.InRange(si.UptimeSeconds, 0, 5);
            Assert.Equal("Missing.Module", si.LoadedModules);
            Assert.Equal("SBODEMO", si.DefaultDatabase);
            Assert.Equal("Demo Company", si.Databases.Single().CompanyName);
        }

        /// <summary>
        /// With no ADMINPWD parameter, an empty password passes. A stored value accepts the same
        /// given string whether it is plain or marked *ENC*, and a wrong, empty or non-Base64
        /// string returns false rather than throwing.
        /// </summary>
        [Theory]
        [InlineData(null, "", true)]
        [InlineData("secret", "c2VjcmV0", true)]
        [InlineData("*ENC*c2VjcmV0", "c2VjcmV0", true)]
        [InlineData("secret", "d3Jvbmc=", false)]
        [InlineData("secret", "", false)]
        [InlineData("secret", "not Base64", false)]
        public void CheckPassword(string stored, string given, bool expected)
        {
            if (stored != null) myConfiguration.ServiceConfig.GlobalParameters.Add(new Parameter { Name = "ADMINPWD", Value = stored });
            Assert.Equal(expected, NewModuleManager(new UnityContainer()).CheckPassword(given));
        }

        [Fact]
        public void EndedTasksAreCountedAndLoggedButAdminPagesOnlyCounted()
        {
            ModuleManager manager = NewModuleManager(new UnityContainer());
            foreach (string page in new[] { "Test_First", "Admin_Status", "Test_Second" })
            {
                // Tasks are built by hand with Input set directly, without TaskFilter, so the
                // LogInputOutputData flag plays no part.
                ActionTaskInfo ti = new ActionTaskInfo(Thread.CurrentThread) { ID = page, Module = "Test", Page = page, Start = DateTime.Now, Input = "in" };
                manager.TaskStarted(ti);
                Assert.Contains(ti, manager.RunningTasks);
                manager.TaskEnded(ti);
            }
            Assert.Empty(manager.RunningTasks);
            // All three count as served, but Admin_Status is left out of the statistics. The
            // newest log entry is Test_Second, and the listing drops Input while GetLog by ID
            // keeps it.
            Assert.Equal(3, manager.RequestsServed);
            Assert.Equal(new[] { "Test_First", "Test_Second" }, manager.GetPageStatitics().Select(s => s.ControllerMethod).OrderBy(p => p));
            RequestLogEntry newest = Assert.Single(manager.GetLogsReverseOrder(1));
            Assert.Equal("Test_Second", newest.Page);
            Assert.Null(newest.Input);
            Assert.Equal("in", manager.GetLog(newest.ID).Input);
        }

        private static byte[] Package(string moduleName, string entryName)
        {
            // The archive must be disposed before ToArray so that its central directory is
            // written; MemoryStream.ToArray still works after the archive has closed the stream.
            MemoryStream package = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(package, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("package.json").Open()))
                {
                    writer.Write(String.Format("{{\"ModuleName\":\"{0}\"}}", moduleName));
                }
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
                {
                    writer.Write("not an assembly");
                }
            }
            return package.ToArray();
        }

        [Fact]
        public void InstalledModuleIsFoundAtStartUntilRemoved()
        {
            ModuleManager manager = NewModuleManager(new UnityContainer());
            ModuleInfo module = new ModuleInfo { InstallerPackageData = Package("TestPkg.Module", "TestPkg.Module.dll") };
            manager.InstallModule(module);
            Assert.Equal("TestPkg.Module", module.ModuleName);
            // Installing registers the module but doesn't load it, so its status asks for a
            // restart.
            Assert.Equal("RESTARTNEEDED", manager.GetStatusInfo().Modules.Single().RunStatus);

            // Not built with NewModuleManager, so the list keeps the module registered by the
            // install; the new manager tries to load the text-only dll and gets the load error.
            ModuleManager restarted = new ModuleManager();
            restarted.Initialize(new UnityContainer(), myConfiguration, myConfiguration.ServiceConfig.Services[0]);
            Assert.StartsWith("Module load error. Module=TestPkg.Module", restarted.GetStatusInfo().Modules.Single().RunStatus);
            restarted.RemoveModule("TestPkg.Module");
            Assert.Empty(BrokerConfiguration.Me.ModuleList);
        }

        /// <summary>
        /// Row one escapes through its entry path: ../Escaped.dll resolves beside the TestPkg
        /// folder. Row two escapes through a rooted module name, so the expected path is absolute
        /// and Path.Combine ignores the data folder. Both rows must throw before anything is
        /// written or registered.
        /// </summary>
        [Theory]
        [InlineData("TestPkg.Module", "../Escaped.dll", "Modules/Escaped.dll")]
        [InlineData("/tmp/Escaped", "Escaped.dll", "/tmp/Escaped/Escaped.dll")]
        public void PackageIsNotWrittenOutsideItsModuleFolder(string moduleName, string entryName, string written)
        {
            ModuleManager manager = NewModuleManager(new UnityContainer());
            Assert.Throws<InvalidDataException>(() => manager.InstallModule(new ModuleInfo { InstallerPackageData = Package(moduleName, entryName) }));
            Assert.False(File.Exists(Path.Combine(BrokerConfiguration.DATAFOLDER, written)));
            Assert.Empty(BrokerConfiguration.Me.ModuleList);
        }
    }
}
