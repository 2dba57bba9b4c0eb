/*
 * Supplies a module that keeps its Initialize arguments in static fields and checks access by page
 * name, plus GET actions that return markup, flag that they ran, or block for a minute.
 */
using BxServiceBrokerWebAPIBase;
using BxServiceLib.Configuration;
using System.Collections.Generic;
using System.Threading;
using System.Web.Http;
using Unity;

namespace BxServiceBroker.Tests
{
    /// <summary>
    /// The module that the tests load: this assembly, with a licence checker that refuses one page.
    /// </summary>
    public class TestModule : IWebAPIModuleAccessChecker
    {
        public static IUnityContainer Container;
        public static Dictionary<string, DatabaseEntry> Databases;

        public void Initialize(IUnityContainer container, Dictionary<string, DatabaseEntry> databases)
        {
            // These fields are static, so each call overwrites the values that every instance and
            // test reads.
            Container = container;
            Databases = databases;
        }

        public bool CheckAccess(IActionTaskInfoAccess ti)
        {
            return ti.Page != "Test_Refused";
        }
    }

    public class TestController : ApiController
    {
        public static bool RefusedRan;

        [HttpGet]
        public string Hello()
        {
            return "<b>hello</b>";
        }

        [HttpGet]
        public string Refused()
        {
            // The flag is set before returning, so it records whether the action body ran.
            RefusedRan = true;
            return "refused";
        }

        [HttpGet]
        public string Sleep()
        {
            // Holds the request thread for 60 seconds before answering.
            Thread.Sleep(60000);
            return "woke";
        }
    }
}
