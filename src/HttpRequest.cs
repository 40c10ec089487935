/*
 * Runs a GET on a thread-pool task and reports to a callback taking a success flag and an
 * anonymous result object. fetch applies optional JSON headers through SetRequestHeaders, then
 * reports true with the status code and body. Error-status responses that arrive as WebException
 * go through ReportError and are also reported as true. Other failures go to invokeError, which
 * reports false with an error text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading.Tasks;


namespace com.ixnevia.net
{
    public class HttpRequest
    {
        // request timeout. This interval is defined so we can wait long enough for fetch, however
        // in case of a disaster request still exits with a error
        private const long kRequestTimeoutInMilliseconds          = 5 * 60 * kSecondInMilliseconds; // 5 minutes;
        
        // One second in milliseconds
        private const long kSecondInMilliseconds                  = 1000;
        
        // min time between waits
        private const long kMinWaitIntervalInMilliseconds         = kSecondInMilliseconds / 10; // 1/10 of second

        public HttpRequest()
        {
            // ServicePointManager settings are static, so constructing an instance changes them
            // for every request in the process.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Adds a handler that accepts a certificate only when no SSL policy errors were found;
            // each new instance adds one more handler.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
        }

        // fetch data
        public void fetch(string url, object headers, Action<object, object> callback)
        {
            if (callback == null)
                return;


            // fetch returns at once; the callback runs later on a pool thread.
            Task.Run(()=> {
                string result = "";
                // set once the answer is read, so an exception from the callback is not reported again
                bool answered = false;
                try
                {
                    WebRequest request = WebRequest.Create(url);
                    // consider any other status as network failure
                    HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
                    request.Method = "GET";
					// 5 * 60 * 1000 = 300000 ms, which fits in int.
					request.Timeout = (int)kRequestTimeoutInMilliseconds;
                    SetRequestHeaders(request, headers);
                    using (WebResponse resp = request.GetResponse())
                    {
                            // A non-HTTP response makes this cast throw, and the general catch
                            // reports it as an error.
                            statusCode = ((HttpWebResponse)resp).StatusCode;
                            using (Stream rs = resp.GetResponseStream())
                            {
                                using (StreamReader sr = new StreamReader(rs))
                                {
                                    result = sr.ReadToEnd();
                                }
                            }
                    }
                    answered = true;
                    callback(true, new { code = (int)statusCode, body = result });
                }
                catch (WebException ex) when (!answered)
                {
                    // For error statuses such as 404 the exception carries the response; when no
                    // response arrived it is null.
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (!ReportError(response, callback))
                    {
                        invokeError(callback, ex.ToString());
                    }
                }
                catch (Exception ex) when (!answered)
                {
                    invokeError(callback, ex.ToString());
                }
            });
        }

        /// <summary>
        /// If the callback throws on the detailed message, it is called once more with a generic
        /// text. A second failure is only written to the console.
        /// </summary>
        static void invokeError(Action<object, object> callback, string error) {
            if (callback == null)
                return;

            // first attempt
            try {
                callback(false, new {error = error});
                return;
            } catch (Exception) {
            }

            // Second attempt
            try {
                callback(false, new {error = "Unknown error"});
            } catch {
                // Log
                Console.WriteLine("com.ixnevia.net fail to invoke error " + error);
            }
        }

        /// <summary>
        /// Returns false when there is no response or reading it fails, so the caller falls back to
        /// invokeError. An exception from the callback is not caught here, so the callback is not
        /// invoked a second time.
        /// </summary>
        static bool ReportError(HttpWebResponse response, Action<object, object> callback)
        {
            bool answered = false;
            try {
                if (response == null)
                    return false;

                string responseBody = "";
                using (var s = response.GetResponseStream())
                {
                    using (var sr = new StreamReader(s))
                    {
                        responseBody = sr.ReadToEnd();
                    }
                }

                answered = true;
                callback(true, new { code = (int)response.StatusCode, body = responseBody });
            } catch when (!answered) {
                return false;
            }

            return true;
        }
        private void SetRequestHeaders(WebRequest request, object headers)
        {
            try
            {
                if (headers == null)
                    return;

                // Only a JSON object is used; an array or plain value sets nothing. For example,
                // {"X-Token":"abc"} sets X-Token to abc.
                JObject jsonHeaders = JsonConvert.DeserializeObject(headers.ToString()) as JObject;
                if (jsonHeaders == null)
                    return;
                foreach (var header in jsonHeaders) {
                    // Setting each header separately means a rejected one is logged and skipped
                    // while the rest still apply.
                    try {
                        request.Headers.Set(header.Key, header.Value.ToString());
                    } catch (Exception ex) {
                        Console.WriteLine("HttpRequest: Set Header error {0}: {1}", header.ToString(), ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
				// Reached when the JSON cannot be parsed; the request still goes out without these
				// headers.
				Console.WriteLine("HttpRequest: SetRequestHeaders {0}: {1}", request.RequestUri.ToString(), ex.ToString());
            }
        }
    }
}
