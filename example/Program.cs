/*
 * Fetches the URL in the first argument with the optional headers JSON in the second, then prints
 * the success flag and the result object that the callback reports.
 */
using com.ixnevia.net;
using Newtonsoft.Json;
using System;
using System.Threading;

var reported = new ManualResetEventSlim();
new HttpRequest().fetch(args[0], args.Length > 1 ? args[1] : null, (success, result) => {
    Console.WriteLine("{0} {1}", success, JsonConvert.SerializeObject(result));
    reported.Set();
});
reported.Wait();
