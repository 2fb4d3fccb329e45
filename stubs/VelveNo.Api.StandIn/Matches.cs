// Stand-in for the cloud API's match, match-stats and share endpoints (not the real service): matches are
// upserted into the folder and read back from it; the stats pages are worked out from the stored matches.
// The stand-in runs no analysis, so what only analysis yields (engagements, weapon stats, weapon coverage,
// review content) is empty or absent; a review is the stored match's header alone (reviewVersion 0). Each
// stored file carries a download URL (media restore); a deleted match leaves a tombstone.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace VelveNo.Api.StandIn;

public static class MatchEndpoints
{
    public static void MapMatches(this RouteGroupBuilder api)
    {
        api.MapPost("/matches/{matchGuid:guid}", Upsert);

        api.MapGet("/matches/{matchGuid:guid}", (Guid matchGuid, Caller caller, FolderStore store) =>
            store.Match(caller.Uid, matchGuid) is { } match
                ? Results.Json(WithPendingRoles(match, store.PendingRoles(caller.Uid, matchGuid)))
                : NotFound());

        api.MapGet("/matches/{matchGuid:guid}/engagements", (Guid matchGuid, Caller caller, FolderStore store) =>
            store.Match(caller.Uid, matchGuid) is null ? NotFound() : Results.Json(new JsonArray()));

        // BO7 keeps its own prefix; every other game is under api/games/{game}.
        foreach (var stats in new[] { api.MapGroup("/cod-bo7"), api.MapGroup("/games/{game}") })
        {
            stats.MapGet("/matches/{matchGuid:guid}", (Guid matchGuid, Caller caller, FolderStore store, HttpRequest http) =>
                store.Match(caller.Uid, matchGuid) is { } match
                    ? Results.Json(Summary(match, store.Files(caller.Uid, matchGuid), MediaBase(http, caller, matchGuid)))
                    : NotFound());
            stats.MapGet("/matches/{matchGuid:guid}/review", (Guid matchGuid, Caller caller, FolderStore store, HttpRequest http) =>
                store.Match(caller.Uid, matchGuid) is { } match
                    ? Results.Json(new JsonObject
                    {
                        ["header"] = Summary(match, store.Files(caller.Uid, matchGuid), MediaBase(http, caller, matchGuid)),
                        ["reviewVersion"] = 0
                    })
                    : NotFound());
            stats.MapGet("/weapon-stats", () => Results.Json(new JsonArray()));
            stats.MapGet("/weapon-coverage", () => Results.Problem(statusCode: 404, title: "No analysed fights"));
            stats.MapGet("/map-stats", (HttpContext http, string? lobbyFilter, Caller caller, FolderStore store) =>
                Records(GameMatches(http, lobbyFilter, caller, store), "mapName", "mapName"));
            stats.MapGet("/mode-stats", (HttpContext http, string? lobbyFilter, Caller caller, FolderStore store) =>
                Records(GameMatches(http, lobbyFilter, caller, store), "gameMode", "mode"));
            stats.MapGet("/trends", (HttpContext http, int? days, string? lobbyFilter, Caller caller, FolderStore store) =>
            {
                var since = DateTime.UtcNow.Date.AddDays(-(days ?? 30));
                return Results.Json(GameMatches(http, lobbyFilter, caller, store)
                    .Where(m => StartTime(m) >= since)
                    .GroupBy(m => StartTime(m).Date)
                    .OrderBy(day => day.Key)
                    .Select(day => new JsonObject { ["date"] = day.Key, ["winRate"] = WinRate(day.ToList()) })
                    .ToList());
            });
            stats.MapGet("/practice-private-matches", () => Results.Problem(statusCode: 404, title: "Not counted here"));
        }

        // Deleting a match takes its record, files, share and blobs; a tombstone answers 410 to a second delete.
        // 202 when a share link was up (the share pages are taken down after the answer).
        api.MapDelete("/matches/{matchGuid:guid}", (Guid matchGuid, Caller caller, FolderStore store) =>
        {
            lock (store.Gate)
            {
                var dir = store.MatchDir(caller.Uid, matchGuid);
                var tombstone = Path.Combine(dir, "deleted");
                if (store.Match(caller.Uid, matchGuid) is null)
                {
                    return File.Exists(tombstone) ? Results.Problem(statusCode: 410, title: "Match already deleted") : NotFound();
                }

                var shared = File.Exists(store.ShareFile(caller.Uid, matchGuid));
                var blobs = Path.GetDirectoryName(store.BlobPath(caller.Uid, FolderStore.BlobName(matchGuid, FolderStore.RawRole)))!;
                if (Directory.Exists(blobs)) Directory.Delete(blobs, recursive: true);
                Directory.Delete(dir, recursive: true);
                Directory.CreateDirectory(dir);
                File.WriteAllText(tombstone, DateTime.UtcNow.ToString("O"));
                return shared ? Results.Accepted() : Results.NoContent();
            }
        });

        api.MapPost("/matches/{matchGuid:guid}/share", (Guid matchGuid, Caller caller, FolderStore store, HttpRequest http) =>
        {
            if (store.Match(caller.Uid, matchGuid) is null)
            {
                return NotFound();
            }

            lock (store.Gate)
            {
                var path = store.ShareFile(caller.Uid, matchGuid);
                var share = store.Read<Share>(path);
                if (share is not null)
                {
                    return Results.Json(ShareAnswer(share, newlyCreated: false, store, caller, matchGuid, http));
                }

                share = new Share(Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16)), DateTime.UtcNow, 0);
                store.Write(path, share);
                return Results.Json(ShareAnswer(share, newlyCreated: true, store, caller, matchGuid, http));
            }
        });

        api.MapGet("/matches/{matchGuid:guid}/share", (Guid matchGuid, Caller caller, FolderStore store, HttpRequest http) =>
            store.Read<Share>(store.ShareFile(caller.Uid, matchGuid)) is { } share
                ? Results.Json(ShareAnswer(share, newlyCreated: false, store, caller, matchGuid, http))
                : NotFound());

        api.MapDelete("/matches/{matchGuid:guid}/share", (Guid matchGuid, Caller caller, FolderStore store) =>
        {
            var path = store.ShareFile(caller.Uid, matchGuid);
            if (!File.Exists(path))
            {
                return NotFound();
            }

            File.Delete(path);
            return Results.NoContent();
        });
    }

    /// <summary>Creates or updates a match: the first upsert gets the next server id, later ones keep it.</summary>
    private static IResult Upsert(Guid matchGuid, JsonObject match, Caller caller, FolderStore store)
    {
        if (Text(match, "matchGuid") is { } sent && (!Guid.TryParse(sent, out var sentGuid) || sentGuid != matchGuid))
        {
            return Results.Problem(statusCode: 400, title: "matchGuid differs from the route");
        }

        bool created;
        lock (store.Gate)
        {
            var stored = store.Match(caller.Uid, matchGuid);
            created = stored is null;
            match["id"] = stored is null ? store.NextMatchId() : Int(stored, "id");
            match["matchGuid"] = matchGuid.ToString("D");
            match["updatedAtUtc"] = DateTime.UtcNow;
            match.Remove("pendingUploadRoles");
            store.Write(store.MatchFile(caller.Uid, matchGuid), match);
        }

        return Results.Json(WithPendingRoles(match, store.PendingRoles(caller.Uid, matchGuid)), statusCode: created ? 201 : 200);
    }

    private static JsonObject WithPendingRoles(JsonObject match, List<string> roles)
    {
        var answer = match.DeepClone().AsObject();
        answer["pendingUploadRoles"] = new JsonArray(roles.Select(r => (JsonNode?)r).ToArray());
        return answer;
    }

    /// <summary>
    /// Downloads of stored files for media restore: the URL carries the file's upload session id as its grant
    /// (no bearer token, as with the presigned upload URLs).
    /// </summary>
    public static void MapMediaDownloads(this WebApplication app) =>
        app.MapGet("/media/{uid}/{matchGuid:guid}/{role}", (string uid, Guid matchGuid, string role, Guid? grant, FolderStore store) =>
            FolderStore.IsName(uid) && FolderStore.IsName(role)
            && store.Read<RecordedFile>(store.FileRecord(uid, matchGuid, role)) is { UploadSessionId: { } id } file
            && id == grant && File.Exists(store.BlobPath(uid, file.BlobName))
                ? Results.File(store.BlobPath(uid, file.BlobName), "application/octet-stream")
                : Results.NotFound());

    private static string MediaBase(HttpRequest http, Caller caller, Guid matchGuid) =>
        $"{http.Scheme}://{http.Host}/media/{caller.Uid}/{matchGuid:D}/";

    /// <summary>The stats pages' view of one stored match and its recorded files.</summary>
    private static JsonObject Summary(JsonObject match, List<RecordedFile> files, string mediaBase)
    {
        var team = Int(match, "teamScore");
        var opposing = Int(match, "opposingTeamScore");
        return new JsonObject
        {
            ["matchId"] = Text(match, "matchGuid"),
            ["mapName"] = Text(match, "mapName") ?? "Unknown",
            ["mode"] = Text(match, "gameMode") ?? "Unknown",
            ["isHardcore"] = match["isHardcore"] is JsonValue hardcore && hardcore.TryGetValue<bool>(out var isHardcore)
                ? isHardcore
                : Text(match, "modeVariant") == "hardcore",
            ["durationMs"] = Int(match, "durationMs") ?? 0,
            ["result"] = Text(match, "matchResult") ?? "Unknown",
            ["date"] = StartTime(match),
            ["score"] = team is not null && opposing is not null ? $"{team}-{opposing}" : "N/A",
            ["inputType"] = Text(match, "inputType"),
            ["analysisAvailable"] = false,
            ["files"] = new JsonArray(files.Select(f => (JsonNode?)new JsonObject
            {
                ["role"] = f.Role,
                ["remoteUrl"] = f.UploadSessionId is { } grant ? $"{mediaBase}{f.Role}?grant={grant:D}" : null,
                ["hasLocal"] = false,
                ["hasRemote"] = true,
                ["isUploaded"] = f.IsUploaded,
                ["sizeBytes"] = f.SizeBytes
            }).ToArray()),
            ["lobbyType"] = Text(match, "lobbyType"),
            ["startingSR"] = Int(match, "startingSr"),
            ["endingSR"] = Int(match, "endingSr"),
            ["isLocalOnly"] = false,
            ["isDataUploaded"] = files.Count > 0,
            ["isRecordSynced"] = true
        };
    }

    /// <summary>The stored matches of the route's game, narrowed to one lobby type when a filter is given.</summary>
    private static List<JsonObject> GameMatches(HttpContext http, string? lobbyFilter, Caller caller, FolderStore store)
    {
        var game = http.GetRouteValue("game") as string ?? "cod-bo7";
        return store.Matches(caller.Uid)
            .Where(m => string.Equals(Text(m, "game"), game, StringComparison.OrdinalIgnoreCase))
            .Where(m => string.IsNullOrEmpty(lobbyFilter)
                || string.Equals(Text(m, "lobbyType"), lobbyFilter, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>Win/loss records grouped by one match field (map or mode), newest results first.</summary>
    private static IResult Records(List<JsonObject> matches, string field, string nameKey) =>
        Results.Json(matches
            .GroupBy(m => Text(m, field) ?? "Unknown")
            .Select(group =>
            {
                var newest = group.OrderByDescending(StartTime).ToList();
                return new JsonObject
                {
                    [nameKey] = group.Key,
                    ["matchesPlayed"] = newest.Count,
                    ["winRate"] = WinRate(newest),
                    ["wins"] = newest.Count(m => Outcome(m) == "win"),
                    ["losses"] = newest.Count(m => Outcome(m) == "loss"),
                    ["draws"] = newest.Count(m => Outcome(m) == "draw"),
                    ["lastResults"] = new JsonArray(newest.Take(5).Select(m => (JsonNode?)(Text(m, "matchResult") ?? "Unknown")).ToArray()),
                    ["lastPlayedUtc"] = StartTime(newest[0])
                };
            })
            .OrderByDescending(record => (int)record["matchesPlayed"]!)
            .ToList());

    private static double WinRate(List<JsonObject> matches) =>
        Math.Round((double)matches.Count(m => Outcome(m) == "win") / matches.Count, 3);

    private static string? Outcome(JsonObject match) => Text(match, "matchResult")?.ToLowerInvariant() switch
    {
        "victory" or "win" => "win",
        "defeat" or "loss" => "loss",
        "draw" => "draw",
        _ => null
    };

    private static object ShareAnswer(Share share, bool newlyCreated, FolderStore store, Caller caller, Guid matchGuid, HttpRequest http) => new
    {
        shareToken = share.ShareToken,
        shareUrl = $"{http.Scheme}://{http.Host}/s/{share.ShareToken}",
        newlyCreated,
        renditionStatus = (string?)null,
        viewCount = share.ViewCount,
        sourceUploadRequired = !File.Exists(store.FileRecord(caller.Uid, matchGuid, FolderStore.RawRole))
    };

    private static IResult NotFound() => Results.Problem(statusCode: 404, title: "Match not found");

    private static string? Text(JsonObject o, string name) =>
        o[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static int? Int(JsonObject o, string name) =>
        o[name] is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;

    private static DateTime StartTime(JsonObject match) =>
        match["startTime"] is JsonValue value && value.TryGetValue<DateTime>(out var start) ? start : default;
}
