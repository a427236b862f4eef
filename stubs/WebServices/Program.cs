// Replacement for the outside web services that the plug-ins call: the listings data service and
// the subtitles service, on loopback, from their own data files. Not the real services.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace WebServices
{
    public static class ReplacementServices
    {
        /// <summary>Both services in one app. Start it with --urls http://127.0.0.1:5600.</summary>
        public static WebApplication Create(params string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            Listings.Map(app, ReadData("listings.json"));
            Subtitles.Map(app, ReadData("subtitles.json"));
            return app;
        }

        private static JsonObject ReadData(string name)
        {
            using var stream = typeof(ReplacementServices).Assembly.GetManifestResourceStream(name);
            return JsonNode.Parse(stream).AsObject();
        }

        public static void Main(string[] args)
        {
            Create(args).Run();
        }
    }
}
