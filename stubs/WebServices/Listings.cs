// Replacement for the listings data service: lineups by country and postal code, a lineup's
// channels, and a station's airings laid out from its daily schedule over the asked days.
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServices
{
    public static class Listings
    {
        public static void Map(WebApplication app, JsonObject data)
        {
            var lineups = data["lineups"].AsArray();
            var stations = data["stations"].AsArray();

            JsonNode Lineup(string id) => lineups.FirstOrDefault(l => (string)l["lineupId"] == id);
            JsonNode Station(string id) => stations.FirstOrDefault(s => (string)s["stationId"] == id);

            // Any non-empty api_key passes. The value is never checked against an account, unlike
            // the real service, which rejects unknown keys.
            var api = app.MapGroup("/v1.1").AddEndpointFilter(async (context, next) =>
                string.IsNullOrEmpty(context.HttpContext.Request.Query["api_key"])
                    ? Results.Json(new { errorCode = 1000, message = "api_key is required" }, statusCode: 403)
                    : await next(context));

            api.MapGet("/lineups", (string country, string postalCode) =>
            {
                if (string.IsNullOrEmpty(country) || string.IsNullOrEmpty(postalCode))
                {
                    return Results.Json(new { errorCode = 1001, message = "country and postalCode are required" }, statusCode: 400);
                }
                var code = postalCode.Replace(" ", "").ToUpperInvariant();
                return Results.Json(lineups
                    .Where(l => string.Equals((string)l["country"], country, StringComparison.OrdinalIgnoreCase)
                        && l["postalCodes"].AsArray().Any(p => code.StartsWith((string)p, StringComparison.OrdinalIgnoreCase)))
                    .Select(l => new JsonObject
                    {
                        ["lineupId"] = (string)l["lineupId"],
                        ["name"] = (string)l["name"],
                        ["type"] = (string)l["type"],
                        ["device"] = (string)l["device"],
                        ["location"] = (string)l["location"]
                    }));
            });

            api.MapGet("/lineups/{lineupId}/channels", (string lineupId) =>
            {
                var lineup = Lineup(lineupId);
                if (lineup == null)
                {
                    return Results.Json(new { errorCode = 2001, message = "Unknown lineup" }, statusCode: 404);
                }
                return Results.Json(lineup["channels"].AsArray().Select(c =>
                {
                    var station = Station((string)c["stationId"]);
                    return new JsonObject
                    {
                        ["stationId"] = (string)station["stationId"],
                        ["callSign"] = (string)station["callSign"],
                        ["affiliateCallSign"] = (string)station["affiliateCallSign"],
                        ["channel"] = (string)c["channel"],
                        ["preferredImage"] = station["preferredImage"]?.DeepClone()
                    };
                }));
            });

            api.MapGet("/stations/{stationId}/airings", (string stationId, string lineupId, DateTimeOffset startDateTime, DateTimeOffset endDateTime) =>
            {
                var lineup = Lineup(lineupId);
                var station = Station(stationId);
                if (lineup == null || station == null || !lineup["channels"].AsArray().Any(c => (string)c["stationId"] == stationId))
                {
                    return Results.Json(new { errorCode = 2002, message = "Unknown station in this lineup" }, statusCode: 404);
                }

                var airings = new JsonArray();
                // Every day repeats the station's same daily schedule in UTC, where the real
                // service returns varying programmes. For example, with a range from 10:00 to
                // 12:00 on one day, only that day is walked. A 09:30 slot of 60 minutes ends at
                // 10:30, after the start of the range, so it is kept. A 12:00 slot starts at the
                // end of the range, so it is dropped.
                for (var day = startDateTime.UtcDateTime.Date; day < endDateTime.UtcDateTime; day = day.AddDays(1))
                {
                    foreach (var slot in station["schedule"].AsArray())
                    {
                        var start = new DateTimeOffset(day + TimeSpan.Parse((string)slot["time"], CultureInfo.InvariantCulture), TimeSpan.Zero);
                        var duration = (int)slot["duration"];
                        var end = start.AddMinutes(duration);
                        if (end <= startDateTime || start >= endDateTime)
                        {
                            continue;
                        }

                        airings.Add(new JsonObject
                        {
                            ["startTime"] = start.ToString("yyyy-MM-ddTHH:mmZ", CultureInfo.InvariantCulture),
                            ["endTime"] = end.ToString("yyyy-MM-ddTHH:mmZ", CultureInfo.InvariantCulture),
                            ["duration"] = duration,
                            ["qualifiers"] = slot["qualifiers"]?.DeepClone(),
                            ["ratings"] = slot["ratings"]?.DeepClone(),
                            ["program"] = slot["program"].DeepClone(),
                            ["station"] = new JsonObject { ["stationId"] = stationId, ["callSign"] = (string)station["callSign"] }
                        });
                    }
                }
                return Results.Json(airings);
            });
        }
    }
}
