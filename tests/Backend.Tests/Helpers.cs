/*
 * Helpers shared by the backend tests. One starts the local web services replacement once for the
 * whole process and points the service hosts at it. The other records every outgoing request and
 * can answer it itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using StandIn;
using WebServices;

namespace Backend.Tests
{
    /// <summary>The web services replacement, started once in this process on a free port.</summary>
    public static class Replacement
    {
        /// <summary>
        /// Lazy runs this once even when tests run concurrently. Port 0 lets the OS pick a free
        /// port, which is why the real address is read from app.Urls only after StartAsync.
        /// </summary>
        private static readonly Lazy<string> Address = new Lazy<string>(() =>
        {
            var app = ReplacementServices.Create("--urls", "http://127.0.0.1:0");
            app.StartAsync().GetAwaiter().GetResult();
            var url = app.Urls.First();
            // Each entry is host=address and the entries are joined with ";", so all three service
            // hosts map to the one local server.
            Environment.SetEnvironmentVariable("STUB_REDIRECTS", string.Join(";",
                new[] { "https://data.tmsapi.com", "https://api.opensubtitles.com", "https://vip-api.opensubtitles.com" }.Select(h => h + "=" + url)));
            return url;
        });

        public static string Start() => Address.Value;
    }

    /// <summary>The stand-in HTTP client, keeping each request that goes through it.</summary>
    public class RecordingHttpClient : IHttpClient
    {
        private readonly IHttpClient _inner = new HttpClientManager(new ConsoleLogger("test"));

        public List<HttpRequestOptions> Requests { get; } = new List<HttpRequestOptions>();

        /// <summary>
        /// When set, Answer replies directly and the inner client is never called.
        /// </summary>
        public Func<HttpRequestOptions, HttpResponseInfo> Answer { get; set; }

        public Task<HttpResponseInfo> GetResponse(HttpRequestOptions options) => SendAsync(options, "GET");

        public Task<HttpResponseInfo> SendAsync(HttpRequestOptions options, string httpMethod)
        {
            // The request is recorded before it is answered or sent, so a request that then fails
            // still shows up in Requests.
            Requests.Add(options);
            return Answer != null ? Task.FromResult(Answer(options)) : _inner.SendAsync(options, httpMethod);
        }
    }
}
