// Stand-in for the cloud server that the Agent's WebApi (and Login's FirebaseWebApi) call, which
// can't be had here. On 127.0.0.1 it answers each path those calls read (mapped below, at
// {ServerUrl}{path}; forms and JSON bodies as the callers send them, dates yyyy-MM-ddTHH:mm:ssZ),
// computing each answer from the request and from cloud-data.json (accounts and application versions):
//   - sign-in, refresh, user and custom-token issue and check tokens of its own, kept in memory;
//   - it grants no licence: POST license-token answers 423 (a refusal the runtime maps), POST
//     borrow answers 423, and GET license-token answers isAvailable false;
//   - ping answers 200, both DELETEs 204, latest-version reads the data file (a relative download
//     path is made absolute on this server), usage-log appends
//     what it is sent to usage-log.jsonl beside the data file;
//   - it also answers proxy-form requests (an absolute URL in the request line), so the runtime's
//     own proxy setting can point the Agent at it: for its own address, and for the connectivity
//     check URL (GET http://www.msftconnecttest.com/connecttest.txt). Any other host gets 502, as
//     from a proxy that can't reach it.
// Usage: dotnet CloudServer.dll PORT [DATAFILE]
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "cloud-data.json");
var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
var accounts = data["accounts"]!.AsArray().Select(a => a!.AsObject()).ToList();
var usageLog = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile))!, "usage-log.jsonl");
// token -> userId
var accessTokens = new ConcurrentDictionary<string, string>();
var refreshTokens = new ConcurrentDictionary<string, string>();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

string NewToken() => Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
JsonObject? Account(string key, string? value) => accounts.FirstOrDefault(a => value != null && (string?)a[key] == value);
JsonObject UserJson(JsonObject a) => new()
{
    ["userId"] = (string?)a["userId"], ["firebaseUserId"] = (string?)a["firebaseUserId"], ["userName"] = (string?)a["userName"],
    ["email"] = (string?)a["email"], ["licenseTeamId"] = (string?)a["licenseTeamId"], ["licenseTeamName"] = (string?)a["licenseTeamName"],
    ["buyerRole"] = (string?)a["buyerRole"], ["metadata"] = new JsonArray()
};
IResult Tokens(string userId)
{
    var access = NewToken();
    var refresh = NewToken();
    accessTokens[access] = userId;
    refreshTokens[refresh] = userId;
    return Results.Json(new JsonObject
    {
        ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600,
        ["refresh_expires_in"] = "604800", ["token_type"] = "Bearer"
    });
}
IResult Error(int status, string message) => Results.Json(new JsonObject { ["message"] = message }, statusCode: status);
string? Caller(HttpRequest request)
{
    var token = request.Headers.Authorization.ToString();
    token = token.StartsWith("Bearer ", StringComparison.Ordinal) ? token[7..] : token;
    return accessTokens.TryGetValue(token, out var userId) ? userId : null;
}

app.Use(async (context, next) =>
{
    var host = context.Request.Host.Value;
    if (host == $"127.0.0.1:{port}" || host == $"localhost:{port}" || host == "www.msftconnecttest.com" && context.Request.Path == "/connecttest.txt")
    {
        await next();
        return;
    }
    context.Response.StatusCode = 502;
});

app.MapGet("/connecttest.txt", () => Results.Text("Microsoft Connect Test"));
app.MapGet("/runtime/ping", () => Results.Ok());

app.MapPost("/runtime/access-token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var account = Account("email", form["email"]);
    return account != null && (string?)account["password"] == form["password"]
        ? Tokens((string)account["userId"]!)
        : Error(401, "Incorrect email address or password");
});

app.MapPost("/runtime/access-token/refresh", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return refreshTokens.TryRemove(form["refresh_token"].ToString(), out var userId) && userId == form["userId"]
        ? Tokens(userId)
        : Error(401, "Invalid refresh token");
});

app.MapGet("/runtime/user", (HttpRequest request) =>
{
    var account = Account("userId", Caller(request));
    return account != null ? Results.Json(new JsonObject { ["user"] = UserJson(account) }) : Error(401, "Unauthorized");
});

app.MapPost("/runtime/custom-token/access-token", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var account = Account("customToken", (string?)body?["token"]);
    if (account == null)
    {
        return Error(400, "INVALID_CUSTOM_TOKEN");
    }
    var idToken = NewToken();
    var refresh = NewToken();
    accessTokens[idToken] = (string)account["userId"]!;
    refreshTokens[refresh] = (string)account["userId"]!;
    return Results.Json(new JsonObject { ["idToken"] = idToken, ["refreshToken"] = refresh, ["expiresIn"] = "3600" });
});

// The licence rule of this stand-in: no token is ever granted.
app.MapPost("/runtime/license-token", (HttpRequest request) =>
    Caller(request) == null ? Error(401, "Unauthorized") : Error(423, "No license is available"));
app.MapDelete("/runtime/license-token", () => Results.NoContent());
app.MapGet("/runtime/license-token", () => Results.Json(new JsonObject { ["isAvailable"] = false, ["licenseTokenType"] = "", ["tokenEndAt"] = null }));
app.MapPost("/runtime/license-token/borrow", () => Error(423, "Borrowing is not available"));
app.MapDelete("/runtime/license-token/borrow", () => Results.NoContent());

app.MapGet("/runtime/applications/{id}/latest-version", (string id) =>
{
    var application = data["applications"]!.AsArray().FirstOrDefault(a => (string?)a!["applicationId"] == id);
    if (application == null)
    {
        return Error(404, "Application not found");
    }
    // A download path in the data file may be relative to this server.
    var answer = application.DeepClone();
    if (((string?)answer["downloadPath"])?.StartsWith('/') == true)
    {
        answer["downloadPath"] = $"http://127.0.0.1:{port}{answer["downloadPath"]}";
    }
    return Results.Json(answer);
});

app.MapPost("/runtime/monitoring/usage-log", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    lock (usageLog)
    {
        File.AppendAllText(usageLog, body!.ToJsonString() + Environment.NewLine);
    }
    return Results.Json(new JsonObject());
});

Console.WriteLine($"cloud stand-in listening on http://127.0.0.1:{port}");
app.Run();
