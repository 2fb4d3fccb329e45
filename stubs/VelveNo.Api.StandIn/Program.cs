// Stand-in for the cloud API the agent calls at DataSync:ApiBaseAddress and ApiBaseUrl (not the real service):
// a minimal ASP.NET app bound to 127.0.0.1 that serves the endpoints the agent's code calls, stores what the
// agent sends in a folder (FolderStore) and answers from it. Sign-in (api/users/me) is a plain stand-in that
// answers for the user named in the bearer token, with no signature check (Caller.cs). Billing answers unpaid:
// every account is on the free plan and over quota (storage isOverQuota, library uploads and file records 402,
// analysis enqueue 429, analysis usage canAnalyze false). It issues no entitlement envelope.
//
// Start: dotnet run --project stubs/VelveNo.Api.StandIn -- --urls http://127.0.0.1:5080
//        (the port comes from --urls, else StandIn:Port; the host is always 127.0.0.1)
using System.Text.Json;
using VelveNo.Api.StandIn;

var builder = WebApplication.CreateBuilder(args);
var options = builder.Configuration.GetSection("StandIn").Get<StandInOptions>() ?? new StandInOptions();
var port = PortOf(builder.Configuration["urls"]) ?? options.Port;
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

var dataRoot = Environment.GetEnvironmentVariable("VELVENO_DATA_ROOT");
if (string.IsNullOrWhiteSpace(dataRoot))
{
    dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveNo");
}

var store = new FolderStore(string.IsNullOrWhiteSpace(options.DataDirectory)
    ? Path.Combine(dataRoot, "api-stand-in")
    : options.DataDirectory);
builder.Services.AddSingleton(store);
builder.Services.AddSingleton(options);
builder.Services.AddProblemDetails();

var app = builder.Build();
app.Logger.LogInformation("Cloud API stand-in: storing in {Folder}", store.Root);

// Every api/ route answers for the user its bearer token names; the presigned blob URLs carry no token.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api"))
    {
        if (Caller.FromBearer(context.Request) is not { } caller)
        {
            await Results.Problem(statusCode: 401, title: "Unauthorized",
                detail: "A bearer token naming the user is required.").ExecuteAsync(context);
            return;
        }

        context.Items[nameof(Caller)] = caller;
    }

    await next(context);
});

// The agent's connectivity probe (ConnectivityService): GET {DataSync:ApiBaseAddress}/health.
app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

var api = app.MapGroup("/api");

api.MapGet("/users/me", (Caller caller, FolderStore folder) =>
    folder.Read<Profile>(folder.ProfileFile(caller.Uid)) is { } profile
        ? Results.Ok(profile)
        : Results.Problem(statusCode: 404, title: "User not registered",
            extensions: new Dictionary<string, object?> { ["code"] = "user_not_registered" }));

api.MapPut("/users/me", (ProfileRequest body, Caller caller, FolderStore folder) =>
{
    if (string.IsNullOrWhiteSpace(body.UserName))
    {
        return Results.Problem(statusCode: 400, title: "userName is required");
    }

    lock (folder.Gate)
    {
        var path = folder.ProfileFile(caller.Uid);
        var profile = new Profile(folder.Read<Profile>(path)?.UserGuid ?? FolderStore.UserGuidOf(caller.Uid), caller.Email,
            body.UserName.Trim(), body.DisplayName, caller.Uid, body.AgeConfirmed);
        folder.Write(path, profile);
        return Results.Ok(profile);
    }
});

api.MapPost("/users/me/rank-observations", (RankObservation body, Caller caller, FolderStore folder) =>
{
    if (string.IsNullOrWhiteSpace(body.Game) || body.Sr < 0)
    {
        return Results.Problem(statusCode: 400, title: "game and a non-negative sr are required");
    }

    lock (folder.Gate)
    {
        Directory.CreateDirectory(folder.UserDir(caller.Uid));
        File.AppendAllText(folder.RankFile(caller.Uid), JsonSerializer.Serialize(body, JsonSerializerOptions.Web) + "\n");
    }

    return Results.NoContent();
});

api.MapGet("/usage/storage", (Caller caller, FolderStore folder) =>
{
    var used = folder.StorageUsedBytes(caller.Uid);
    return Results.Ok(new
    {
        usedBytes = used,
        quotaBytes = FreePlan.StorageQuotaBytes,
        usedPercent = FreePlan.StorageQuotaBytes > 0 ? Math.Round(used * 100.0 / FreePlan.StorageQuotaBytes, 1) : 100,
        planId = FreePlan.PlanId,
        isOverQuota = FolderStore.IsOverQuota(used)
    });
});

api.MapGet("/usage/analysis", () =>
{
    var periodStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
    return Results.Ok(new
    {
        usedThisMonth = 0,
        monthlyLimit = FreePlan.MonthlyAnalyses,
        remaining = FreePlan.MonthlyAnalyses,
        planId = FreePlan.PlanId,
        canAnalyze = FreePlan.MonthlyAnalyses > 0,
        periodStart,
        periodEnd = periodStart.AddMonths(1),
        lifetimeUsed = 0,
        lifetimeLimit = FreePlan.LifetimeAnalyses
    });
});

api.MapPost("/analysis/{matchGuid:guid}/enqueue", (Guid matchGuid, Caller caller, FolderStore folder) =>
    folder.Match(caller.Uid, matchGuid) is null
        ? Results.Problem(statusCode: 404, title: "Match Not Synced", detail: "The server has no record of this match.")
        : AnalysisQuotaSpent());

api.MapPost("/analysis/enqueue-batch", (AnalysisBatchRequest body) =>
    body.Items is { Count: > 0 and <= 25 }
        ? AnalysisQuotaSpent()
        : Results.Problem(statusCode: 400, title: "A batch holds 1 to 25 items"));

api.MapMatches();
api.MapUploads();
app.MapPresignedUploads();
app.MapMediaDownloads();

app.Run();

static IResult AnalysisQuotaSpent() =>
    Results.Problem(statusCode: 429, title: "Analysis Quota Exceeded",
        detail: $"The {FreePlan.PlanId} plan includes {FreePlan.MonthlyAnalyses} match analyses a month; none remain.");

// The port of the first --urls (or ASPNETCORE_URLS) entry, e.g. 5080 from "http://127.0.0.1:5080".
static int? PortOf(string? urls)
{
    var first = urls?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
    var colon = first?.LastIndexOf(':') ?? -1;
    return colon >= 0 && int.TryParse(first![(colon + 1)..].TrimEnd('/'), out var port) ? port : null;
}
