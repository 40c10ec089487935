/*
 * Runs fetch against a local HttpListener and checks the success flag and result object that its
 * callback reports: code and body when an answer comes, an error otherwise. The constructor
 * registers the URL and starts Serve in the background, and Dispose closes the listener, which
 * ends that loop. Fetch turns the callback into a blocking call.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace com.ixnevia.net.tests
{
    // Each test gets its own HttpListener on 127.0.0.1: /missing answers 404, any other path 200
    // with a body that echoes the X-Token header.
    public class HttpRequestTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string url = "http://127.0.0.1:" + FreePort() + "/";

        public HttpRequestTests()
        {
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose() => listener.Close();

        static int FreePort()
        {
            // Port 0 makes the OS pick a free port, which is read back and released so another
            // listener can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContextAsync throws and the loop exits.
                try { context = await listener.GetContextAsync(); } catch { return; }
                bool missing = context.Request.Url.AbsolutePath == "/missing";
                // An absent X-Token header reads as null, which concatenates to "token=".
                byte[] body = Encoding.UTF8.GetBytes(missing ? "not found" : "token=" + context.Request.Headers["X-Token"]);
                context.Response.StatusCode = missing ? 404 : 200;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        // Calls fetch, runs onCall at each callback, and waits for the first report that onCall lets through.
        static (bool success, JObject result) Fetch(string url, object headers, Action onCall = null)
        {
            var reported = new TaskCompletionSource<(bool, JObject)>();
            new HttpRequest().fetch(url, headers, (success, result) => {
                // onCall runs before TrySetResult, so a throwing onCall leaves the result unset
                // and the wait continues until a later callback sets it.
                onCall?.Invoke();
                reported.TrySetResult(((bool)success, JObject.FromObject(result)));
            });
            // The 30-second limit turns a missing callback into a test failure instead of a hang.
            Assert.True(reported.Task.Wait(TimeSpan.FromSeconds(30)), "no callback came");
            return reported.Task.Result;
        }

        [Fact]
        public void Get_SendsJsonHeadersAndReportsCodeAndBody()
        {
            var (success, result) = Fetch(url, "{\"X-Token\":\"abc\"}");
            Assert.True(success);
            Assert.Equal(200, (int)result["code"]);
            Assert.Equal("token=abc", (string)result["body"]);
        }

        [Fact]
        public void HeadersThatAreNotAJsonObject_SetNothingAndTheRequestGoesOut()
        {
            // Both are cases that are not a JSON object: text that does not parse, and an array.
            foreach (string headers in new[] { "not json", "[1]" })
            {
                var (success, result) = Fetch(url, headers);
                Assert.True(success);
                Assert.Equal(200, (int)result["code"]);
                Assert.Equal("token=", (string)result["body"]);
            }
        }

        [Fact]
        public void ErrorStatus_ReportsTrueWithCodeAndBody()
        {
            var (success, result) = Fetch(url + "missing", null);
            // A 404 still counts as success, because the server answered.
            Assert.True(success);
            Assert.Equal(404, (int)result["code"]);
            Assert.Equal("not found", (string)result["body"]);
        }

        [Fact]
        public void NoAnswer_ReportsFalseWithError()
        {
            // A just-released port with no listener behind it, and a string that is not a URL.
            foreach (string target in new[] { "http://127.0.0.1:" + FreePort() + "/", "not a url" })
            {
                var (success, result) = Fetch(target, null);
                Assert.False(success);
                Assert.NotEmpty((string)result["error"]);
            }
        }

        [Fact]
        public void CallbackThatThrowsOnError_IsCalledAgainWithUnknownError()
        {
            int calls = 0;
            var (success, result) = Fetch("http://127.0.0.1:" + FreePort() + "/", null, () => {
                if (++calls == 1)
                    throw new InvalidOperationException("callback failed");
            });
            // The first call throws, so a second call must bring the reported result.
            Assert.Equal(2, calls);
            Assert.False(success);
            Assert.Equal("Unknown error", (string)result["error"]);
        }
    }
}
