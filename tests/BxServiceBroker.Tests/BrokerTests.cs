/*
 * End-to-end tests that start a real broker on port 18085 with only the test module listed, send
 * HTTP requests through HttpClient, and check the replies and what ModuleManager recorded. xUnit
 * makes a new instance per test, so each test gets a fresh broker, which Dispose stops.
 */
using BxServiceBroker.Admin.Data;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BxServiceBroker.Tests
{
    public class BrokerTests : IDisposable
    {
        private BxServiceBrokerMain myBroker = new BxServiceBrokerMain();
        private HttpClient myClient = new HttpClient { BaseAddress = new Uri("http://localhost:18085/") };

        public BrokerTests()
        {
            BrokerConfiguration.Me.ModuleList.Clear();
            // Changes only the shared in-memory list; the file on disk is not rewritten.
            BrokerConfiguration.Me.ModuleList.Add(typeof(TestModule).Assembly.Location);
            myBroker.Start(new BxServiceBrokerMain.RunParameters("-port", "18085"));
        }

        public void Dispose()
        {
            myBroker.Stop();
        }

        [Fact]
        public async Task ServesModuleActionAsHtmlAndTracksIt()
        {
            // Needed for the log entry to keep the response body checked below.
            myBroker.ModuleManager.LogInputOutputData = true;
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "Test/Hello");
            // Asks for HTML, so the reply comes back as text/html rather than JSON.
            request.Headers.Accept.ParseAdd("text/html");
            HttpResponseMessage response = await myClient.SendAsync(request);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("<b>hello</b>", await response.Content.ReadAsStringAsync());
            Assert.Equal(1, myBroker.ModuleManager.RequestsServed);
            Assert.Equal("Test_Hello", myBroker.ModuleManager.GetPageStatitics().Single().ControllerMethod);
            RequestLogEntry entry = myBroker.ModuleManager.GetLogsReverseOrder(10).Single();
            // The listed entry is a copy without Input and Output; GetLog by ID returns the full
            // entry.
            Assert.Equal("<b>hello</b>", myBroker.ModuleManager.GetLog(entry.ID).Output);
        }

        [Fact]
        public async Task RefusedLicenceAnswersForbiddenWithoutRunning()
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await myClient.GetAsync("Test/Refused")).StatusCode);
            Assert.False(TestController.RefusedRan);
            Assert.Equal(0, myBroker.ModuleManager.RequestsServed);
            Assert.Empty(myBroker.ModuleManager.GetLogsReverseOrder(10));
        }

        [Fact]
        public async Task KilledTaskEndsWithItsException()
        {
            Task<HttpResponseMessage> request = myClient.GetAsync("Test/Sleep");
            // Waits up to ten seconds for the sleeping action to show up as running before killing
            // it.
            Assert.True(SpinWait.SpinUntil(() => myBroker.ModuleManager.RunningTasks.Count > 0, 10000));
            myBroker.ModuleManager.KillTaskByID(myBroker.ModuleManager.RunningTasks[0].ID);
            Assert.Equal(HttpStatusCode.InternalServerError, (await request).StatusCode);
            Assert.Empty(myBroker.ModuleManager.RunningTasks);
            // Interrupting the task's thread surfaces both as this logged exception and as the 500
            // above.
            Assert.Contains("ThreadInterruptedException", myBroker.ModuleManager.GetLogsReverseOrder(10).Single().Exception);
            Assert.Equal(1, myBroker.ModuleManager.GetPageStatitics().Single().ErrorCount);
        }
    }
}
