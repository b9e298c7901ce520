/*
 * Provides helpers shared by the component tests. Host loads the component through its assembly
 * attribute, builds Settings XML, replays a run through the example's Replay, and reads or polls
 * the component's log. Listener is an in-process HTTP endpoint: its address is published through
 * two environment variables, and the requests it receives queue up for Next. A test creates a
 * Listener before triggering a reset, then takes requests from it. Disposing the Listener clears
 * the variables.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using LiveSplit.Analytics;
using LiveSplit.Model;
using LiveSplit.UI.Components;
using Xunit;

// The component writes one shared log file: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveSplit.Analytics.Tests
{
    // Joins the component as LiveSplit does and raises the timer's events.
    internal static class Host
    {
        public static string LogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveSplit", "lss_auto_upload.log");

        // Read as an editor would, sharing the file: under Mono a plain read makes the component's append fail.
        public static string ReadLog()
        {
            using (var reader = new StreamReader(new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Follows the host's order: factory from the attribute, then Create with the state, then
        /// SetSettings. The caller owns the returned component and disposes it.
        /// </summary>
        public static IComponent Load(LiveSplitState state, XmlElement settings)
        {
            var attribute = typeof(AnalyticsComponent).Assembly.GetCustomAttribute<ComponentFactoryAttribute>();
            var factory = (IComponentFactory)Activator.CreateInstance(attribute.ComponentFactoryClassType);
            var component = factory.Create(state);
            component.SetSettings(settings);
            return component;
        }

        /// <summary>
        /// The defaults describe a component that should upload: a key, auto-upload on, direct
        /// endpoint, logging on. Precision -1 lets the layout's timer decide, as the precision
        /// theory in UploadTests shows. Values are interpolated as they stand, so the booleans
        /// appear as "True" or "False".
        /// </summary>
        public static XmlElement Settings(string apiKey = "key-1", bool autoUpload = true, bool proxy = false,
            bool logging = true, int precision = -1)
        {
            var document = new XmlDocument();
            document.LoadXml($"<Settings><ApiKey>{apiKey}</ApiKey><AutoUpload>{autoUpload}</AutoUpload>" +
                $"<UseProxyBypass>{proxy}</UseProxyBypass><EnableLogging>{logging}</EnableLogging>" +
                $"<TimePrecision>{precision}</TimePrecision></Settings>");
            return document.DocumentElement;
        }

        /// <summary>
        /// The same span goes into both real and game time, whichever timing method the state uses.
        /// </summary>
        public static void Play(IComponent component, LiveSplitState state, TimeSpan live, bool finished) =>
            Example.Program.Replay(component, state, new Time(live, live), finished);

        public static void WaitForLog(string text)
        {
            // Polls every 50 ms for up to 200 × 50 ms = 10 s, then fails with the whole log in the
            // message.
            for (int i = 0; i < 200; i++)
            {
                if (ReadLog().Contains(text)) return;
                Thread.Sleep(50);
            }
            throw new TimeoutException($"'{text}' not in the log:\n{ReadLog()}");
        }
    }

    internal sealed class Request
    {
        public string Path, ApiKey, ContentType, Body;
    }

    // A listener on 127.0.0.1 that both endpoints are pointed at.
    internal sealed class Listener : IDisposable
    {
        private readonly HttpListener _http = new HttpListener();
        public readonly BlockingCollection<Request> Requests = new BlockingCollection<Request>();

        public Listener(int status = 200, string answer = "{\"success\":true}")
        {
            // Binding port 0 makes the system choose a free port. The probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _http.Prefixes.Add(url + "/");
            _http.Start();
            // Both variables are set on the test process, so a child process started afterwards
            // inherits them too.
            Environment.SetEnvironmentVariable("LSS_API_URL", url + "/upload_component.php");
            Environment.SetEnvironmentVariable("LSS_PROXY_API_URL", url + "/resend/in.php");
            // Each request is recorded and then answered with the same fixed status and body.
            // After Dispose closes the listener, GetContext throws and the loop ends.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = _http.GetContext(); } catch { return; }
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        // The request is queued before it is answered, so a test can see it before
                        // the component has the response. That is why Next can wait for the log.
                        Requests.Add(new Request
                        {
                            Path = context.Request.Url.AbsolutePath,
                            ApiKey = context.Request.Headers["X-API-Key"],
                            ContentType = context.Request.ContentType,
                            Body = reader.ReadToEnd()
                        });
                    }
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(answer);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        // The next upload; with logging on, once the component has logged its end.
        public Request Next(bool logged = true)
        {
            // Waits up to 10 seconds for a request before failing.
            Assert.True(Requests.TryTake(out var request, 10000), "no upload arrived");
            if (logged) Host.WaitForLog("Upload successful!");
            return request;
        }

        public void Dispose()
        {
            // Clearing the variables keeps a later component from posting to this closed port.
            _http.Close();
            Environment.SetEnvironmentVariable("LSS_API_URL", null);
            Environment.SetEnvironmentVariable("LSS_PROXY_API_URL", null);
        }
    }
}
