/*
 * Reads the command line and the service configuration, sets up a Unity container and a
 * ModuleManager, and builds an in-process Web API server with TaskFilter around every action. An
 * HttpListener accepts connections on the chosen port. A background thread takes each incoming
 * request and starts another background thread, which hands the request to Web API through an
 * HttpMessageInvoker and copies the response back. Start must run before Stop, which closes the
 * listener and the discovery server; closing the listener is what ends the accept loop.
 */
using BxServiceBrokerWebAPIBase;
using BxServiceLib.Configuration;
using NLog;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web.Http;
using Unity;

namespace BxServiceBroker
{
    /// <summary>
    /// Starts the broker: loads the modules and serves their controllers over HTTP.
    /// </summary>
    public class BxServiceBrokerMain
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        protected HttpListener myListener;
        protected HttpMessageInvoker myInvoker;
        protected DiscoveryServer myDiscoveryServer;

        public ModuleManager ModuleManager { get; private set; }

        public class RunParameters
        {
            public int Port { get; set; } = 8085;
            public bool Https { get; set; }
            public string ServiceID { get; set; }
            public string ConfigFile { get; set; } = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ServiceConfiguration.xml");

            /// <summary>
            /// Reads -port N, -https, -service ID and -config FILE.
            /// </summary>
            public RunParameters(params string[] args)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Matching is case-insensitive and unknown arguments are ignored. A value flag
                    // consumes the next argument, so '-port 18085' sets Port to 18085 and skips
                    // past it. A value flag at the end throws IndexOutOfRangeException, and a port
                    // that is not a number throws FormatException.
                    switch (args[i].ToLowerInvariant())
                    {
                        case "-port": Port = int.Parse(args[++i]); break;
                        case "-https": Https = true; break;
                        case "-service": ServiceID = args[++i]; break;
                        case "-config": ConfigFile = args[++i]; break;
                    }
                }
            }
        }

        public static void Main(string[] args)
        {
            new BxServiceBrokerMain().Start(new RunParameters(args));
            // The listener runs on background threads, which don't keep the process alive, so the
            // main thread must block forever.
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(RunParameters runParams)
        {
            BxServiceConfigurationManager configuration = new BxServiceConfigurationManager(runParams.ConfigFile);
            // Without -service, the first service in the file is used.
            ServiceEntry service = runParams.ServiceID == null ? configuration.ServiceConfig.Services[0] : configuration.GetConfigurationForService(runParams.ServiceID);
            IUnityContainer container = new UnityContainer();
            ModuleManager = new ModuleManager();
            // Registered before Initialize, so the container handed to the modules already
            // resolves IModuleManager.
            container.RegisterInstance<IModuleManager>(ModuleManager);
            ModuleManager.Initialize(container, configuration, service);

            HttpConfiguration config = new HttpConfiguration();
            config.DependencyResolver = new IoCContainer(container);
            config.Formatters.Add(new HTMLFormatter());
            // A path like Test/Hello picks the Test controller's Hello action.
            config.Routes.MapHttpRoute("Default", "{controller}/{action}");
            // A global filter, so every action of every module passes through the licence check
            // and task tracking.
            config.Filters.Add(new TaskFilter(ModuleManager));
            ModuleManager.SetServices(config.Services);
            myInvoker = new HttpMessageInvoker(new HttpServer(config));

            myListener = new HttpListener();
            // '+' accepts requests for any host name on the port.
            myListener.Prefixes.Add(String.Format("{0}://+:{1}/", runParams.Https ? "https" : "http", runParams.Port));
            myListener.Start();
            foreach (string url in DiscoveryServer.GetLocalAddressesAndNames(runParams.Port, runParams.Https))
            {
                Logger.Info("Serving at {0}", url);
            }
            myDiscoveryServer = new DiscoveryServer(service.Name, runParams.Port, runParams.Https);
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            myListener.Close();
            myDiscoveryServer.Close();
        }

        protected void Listen()
        {
            while (myListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = myListener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }
                // context is declared inside the loop, so each thread's lambda captures its own
                // request rather than one shared variable.
                new Thread(() => Serve(context)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Hands one request to Web API and copies its response back; runs on a thread of its own, so that a task can be killed.
        /// </summary>
        protected void Serve(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest req = context.Request;
                MemoryStream body = new MemoryStream();
                req.InputStream.CopyTo(body);
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(req.HttpMethod), req.Url) { Content = new ByteArrayContent(body.ToArray()) };
                foreach (string name in req.Headers.AllKeys)
                {
                    // Content headers such as Content-Type are refused by the request headers and
                    // go to the content headers instead; a header refused by both is dropped.
                    if (!request.Headers.TryAddWithoutValidation(name, req.Headers.GetValues(name)))
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, req.Headers.GetValues(name));
                    }
                }
                using (HttpResponseMessage response = myInvoker.SendAsync(request, CancellationToken.None).Result)
                {
                    // Only the status, content type and body are copied back; other response
                    // headers are not.
                    context.Response.StatusCode = (int)response.StatusCode;
                    if (response.Content != null)
                    {
                        context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                        byte[] data = response.Content.ReadAsByteArrayAsync().Result;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                }
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // An error ends this request only; the accept loop keeps running.
                Logger.Error(ex.ToString());
            }
        }
    }
}
