// Replacement for the subtitles service: login of its own users, languages, search by languages,
// movie hash, query, IMDb id, season and episode, and downloads counted against each user's quota.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServices
{
    public static class Subtitles
    {
        public static void Map(WebApplication app, JsonObject data)
        {
            var users = data["users"].AsArray();
            var subtitles = data["subtitles"].AsArray();
            var tokens = new ConcurrentDictionary<string, JsonNode>();
            var downloads = new ConcurrentDictionary<string, int>();

            JsonNode Subtitle(string fileId) => subtitles.FirstOrDefault(s => s["file_id"].ToString() == fileId);

            IResult Error(int status, string message) => Results.Json(new { message, status }, statusCode: status);

            var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
            {
                var request = context.HttpContext.Request;
                if (string.IsNullOrEmpty(request.Headers["Api-Key"]))
                {
                    return Error(403, "You cannot consume this service");
                }
                var authorization = request.Headers.Authorization.ToString();
                if (authorization.StartsWith("Bearer ") && !tokens.ContainsKey(authorization.Substring(7)))
                {
                    return Error(401, "Invalid token");
                }
                return await next(context);
            });

            api.MapPost("/login", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var user = users.FirstOrDefault(u => (string)u["username"] == form["username"] && (string)u["password"] == form["password"]);
                if (user == null)
                {
                    return Error(401, "Error, invalid username/password");
                }

                var token = Guid.NewGuid().ToString("N");
                tokens[token] = user;
                var vip = (bool)user["vip"];
                return Results.Json(new
                {
                    user = new { allowed_downloads = (int)user["allowed_downloads"], level = vip ? "VIP Member" : "Sub leecher", user_id = (int)user["user_id"], vip },
                    base_url = vip ? "vip-api.opensubtitles.com" : "api.opensubtitles.com",
                    token,
                    status = 200
                });
            });

            api.MapGet("/infos/languages", () => Results.Json(new { data = data["languages"].DeepClone() }));

            api.MapGet("/subtitles", (string languages, string moviehash, string query, string imdb_id, string season_number, string episode_number) =>
            {
                var wanted = (languages ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
                var found = subtitles.Where(s => wanted.Length == 0 || wanted.Contains((string)s["language"], StringComparer.OrdinalIgnoreCase))
                    .Select(s => new { s, hashMatch = !string.IsNullOrEmpty(moviehash) && moviehash == (string)s["moviehash"] })
                    .Where(r => r.hashMatch || Matches(r.s, query, imdb_id, season_number, episode_number))
                    .Select(r => new JsonObject
                    {
                        ["id"] = r.s["file_id"].ToString(),
                        ["type"] = "subtitle",
                        ["attributes"] = new JsonObject
                        {
                            ["subtitle_id"] = r.s["file_id"].ToString(),
                            ["language"] = (string)r.s["language"],
                            ["download_count"] = (int)r.s["download_count"],
                            ["ratings"] = (double)r.s["ratings"],
                            ["hearing_impaired"] = (bool)r.s["hearing_impaired"],
                            ["foreign_parts_only"] = (bool)r.s["foreign_parts_only"],
                            ["upload_date"] = (string)r.s["upload_date"],
                            ["release"] = (string)r.s["release"],
                            ["comments"] = (string)r.s["comments"],
                            ["uploader"] = new JsonObject { ["name"] = (string)r.s["uploader"] },
                            ["feature_details"] = new JsonObject { ["title"] = (string)r.s["title"], ["imdb_id"] = (int)r.s["imdb_id"] },
                            ["files"] = new JsonArray(new JsonObject { ["file_id"] = (int)r.s["file_id"], ["file_name"] = (string)r.s["file_name"] }),
                            ["moviehash_match"] = r.hashMatch
                        }
                    }).ToArray();
                // All matches come back on a single page with fixed paging fields. The real
                // OpenSubtitles API splits results into pages and takes a page parameter.
                return Results.Json(new { total_pages = 1, total_count = found.Length, per_page = 60, page = 1, data = new JsonArray(found) });
            });

            api.MapPost("/download", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var subtitle = Subtitle(form["file_id"]);
                if (subtitle == null)
                {
                    return Error(406, "Invalid file_id");
                }

                var remaining = int.MaxValue;
                if (tokens.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var user))
                {
                    var allowed = (int)user["allowed_downloads"];
                    // The count per user name lasts for the life of the process and is never
                    // renewed. The real service resets the download quota every 24 hours, and the
                    // "23 hours" texts here are fixed.
                    var used = downloads.AddOrUpdate((string)user["username"], 1, (_, n) => Math.Min(n + 1, allowed + 1));
                    if (used > allowed)
                    {
                        return Error(406, $"You have downloaded your allowed {allowed} subtitles for 24h. Your quota will be renewed in 23 hours");
                    }
                    remaining = allowed - used;
                }

                return Results.Json(new
                {
                    link = $"{request.Scheme}://{request.Host}/files/{subtitle["file_id"]}/{Guid.NewGuid():N}/{subtitle["file_name"]}",
                    file_name = (string)subtitle["file_name"],
                    requests = 1,
                    remaining,
                    message = "Your quota will be renewed in 23 hours"
                });
            });

            app.MapGet("/files/{fileId}/{key}/{name}", (string fileId) =>
            {
                var subtitle = Subtitle(fileId);
                return subtitle == null ? Results.NotFound() : Results.Text((string)subtitle["text"], "text/plain; charset=utf-8");
            });
        }

        /// <summary>
        /// Every criterion that is given must match, and at least one is given: the IMDb id of the
        /// movie or of the episode's series, season and episode, and a query whose words hold all
        /// the words of the title, or that are all in the title and release name.
        /// </summary>
        private static bool Matches(JsonNode subtitle, string query, string imdbId, string season, string episode)
        {
            if (string.IsNullOrEmpty(query) && string.IsNullOrEmpty(imdbId) && string.IsNullOrEmpty(season))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(imdbId) && imdbId != subtitle["imdb_id"].ToString() && imdbId != subtitle["parent_imdb_id"]?.ToString())
            {
                return false;
            }
            if (!string.IsNullOrEmpty(season) && (season != subtitle["season"]?.ToString() || episode != subtitle["episode"]?.ToString()))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(query))
            {
                var words = Words(query);
                var title = Words((string)subtitle["title"]);
                return title.All(words.Contains) || words.All(title.Concat(Words((string)subtitle["release"])).Contains);
            }
            return true;
        }

        private static string[] Words(string text) => Regex.Split(text.ToLowerInvariant(), "[^a-z0-9]+").Where(w => w.Length > 0).ToArray();
    }
}
