// Stand-in servers for the services roustabout talks to, which cannot be had here: Jira (REST v2 and
// agile 1.0), the Time & Expense site, the Timular API, ArcGIS REST and an OAuth sign-in. Start:
//   dotnet run --project stubs/StubServer -- stubs/StubServer/data.json --urls http://127.0.0.1:5000
// Data comes from the JSON file named first; changes live in memory while it runs.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var data = JsonNode.Parse(File.ReadAllText(args[0]));
var app = WebApplication.Create(args.Skip(1).ToArray());
var jira = data["jira"];
var gate = new object();

IResult Json(JsonNode node, int status = 200) => Results.Text(node?.ToJsonString() ?? "null", "application/json", Encoding.UTF8, status);
JsonArray Array(JsonNode node, string name) => node?[name] as JsonArray ?? new JsonArray();
IEnumerable<JsonNode> Issues() => Array(jira, "issues");
JsonNode FindIssue(string key) => Issues().FirstOrDefault(i => (string)i["key"] == key);
string FieldId(string name) => (string)Array(jira, "fields").FirstOrDefault(f => (string)f["name"] == name)?["id"];
IResult JiraError(int status, string message) => Json(new JsonObject { ["errorMessages"] = new JsonArray(message), ["errors"] = new JsonObject() }, status);
IResult NoIssue() => JiraError(404, "Issue does not exist or you do not have permission to see it.");
async Task<JsonNode> Body(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());

// An issue as Jira's REST API shows it.
JsonNode IssueJson(JsonNode i)
{
    var fields = new JsonObject
    {
        ["summary"] = (string)i["summary"],
        ["status"] = new JsonObject { ["name"] = (string)i["status"] },
        ["resolution"] = i["resolution"] == null ? null : new JsonObject { ["name"] = (string)i["resolution"] },
        ["resolutiondate"] = (string)i["resolutiondate"],
        ["assignee"] = i["assignee"] == null ? null : new JsonObject { ["name"] = (string)i["assignee"] },
        ["labels"] = Array(i, "labels").DeepClone(),
        ["comment"] = new JsonObject { ["comments"] = Array(i, "comments").DeepClone() },
        ["worklog"] = new JsonObject { ["worklogs"] = Array(i, "worklogs").DeepClone() },
        ["timetracking"] = new JsonObject { ["remainingEstimate"] = (string)i["remainingEstimate"] },
    };
    var points = FieldId("Story Points");
    if (points != null)
    {
        fields[points] = i["points"]?.DeepClone();
    }
    return new JsonObject { ["key"] = (string)i["key"], ["fields"] = fields };
}

// Jira answers 401 to any call without a good basic login.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/rest"))
    {
        var header = context.Request.Headers.Authorization.ToString();
        var login = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2) : null;
        if (login == null || !Array(jira, "users").Any(u => (string)u["name"] == login[0] && (string)u["password"] == login[1]))
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("Client must be authenticated to access this resource.");
            return;
        }
    }
    lock (gate)
    {
        next(context).GetAwaiter().GetResult();
    }
});

app.MapGet("/rest/api/2/project", () => Json(new JsonArray(Array(jira, "projects").Select(p => (JsonNode)new JsonObject { ["key"] = (string)p["key"], ["name"] = (string)p["name"] }).ToArray())));
app.MapGet("/rest/api/2/field", () => Json(new JsonArray(Array(jira, "fields").Select(f => (JsonNode)new JsonObject { ["id"] = (string)f["id"], ["name"] = (string)f["name"], ["custom"] = true }).ToArray())));
app.MapGet("/rest/api/2/user/search", (string username) =>
    Json(new JsonArray(Array(jira, "users").Where(u => ((string)u["name"]).Contains(username ?? "", StringComparison.OrdinalIgnoreCase))
        .Select(u => (JsonNode)new JsonObject { ["name"] = (string)u["name"], ["displayName"] = (string)u["displayName"] }).ToArray())));
app.MapGet("/rest/api/2/issue/{key}", (string key) => FindIssue(key) is JsonNode i ? Json(IssueJson(i)) : NoIssue());
app.MapPut("/rest/api/2/issue/{key}", async (string key, HttpRequest request) =>
{
    var issue = FindIssue(key);
    if (issue == null)
    {
        return NoIssue();
    }
    // Only fields.labels is taken from the body, replacing the whole list; Jira's edit call also
    // updates the other fields sent.
    var labels = (await Body(request))?["fields"]?["labels"];
    if (labels != null)
    {
        issue["labels"] = labels.DeepClone();
    }
    return Results.NoContent();
});
app.MapGet("/rest/api/2/search", (string jql, int? maxResults) =>
{
    // The one query form roustabout sends; Jira answers 400 to what it cannot parse.
    var match = Regex.Match(jql ?? "", @"^\s*project\s*=\s*(\w+)\s+and\s+issuekey\s+in\s*\(([^)]*\S[^)]*)\)\s*$", RegexOptions.IgnoreCase);
    if (!match.Success)
    {
        return JiraError(400, $"Error in the JQL Query: '{jql}'");
    }
    var keys = match.Groups[2].Value.Split(',').Select(k => k.Trim()).ToList();
    // The answer carries only total and issues, not Jira's startAt and maxResults, and startAt is
    // never read, so every call gives the first page.
    var found = Issues().Where(i => (string)i["project"] == match.Groups[1].Value && keys.Contains((string)i["key"])).Select(IssueJson).ToArray();
    // One page, of 50 issues unless maxResults asks otherwise.
    return Json(new JsonObject { ["total"] = found.Length, ["issues"] = new JsonArray(found.Take(maxResults ?? 50).ToArray()) });
});
app.MapPost("/rest/api/2/issue/{key}/worklog", async (string key, string adjustEstimate, string newEstimate, HttpRequest request) =>
{
    var issue = FindIssue(key);
    if (issue == null)
    {
        return NoIssue();
    }
    var worklog = await Body(request);
    issue["worklogs"] = issue["worklogs"] ?? new JsonArray();
    issue["worklogs"].AsArray().Add(new JsonObject { ["timeSpent"] = (string)worklog?["timeSpent"] });
    // Only adjustEstimate=new touches the estimate; Jira's default auto, which lowers it by the
    // time spent, and manual are not carried out here.
    if (adjustEstimate == "new")
    {
        issue["remainingEstimate"] = newEstimate;
    }
    // The request body is echoed back, not a created worklog with an id as Jira returns.
    return Json(worklog, 201);
});
app.MapPost("/rest/api/2/issue/{key}/comment", async (string key, HttpRequest request) =>
{
    var issue = FindIssue(key);
    if (issue == null)
    {
        return NoIssue();
    }
    var comment = new JsonObject { ["body"] = (string)(await Body(request))?["body"] };
    issue["comments"] = issue["comments"] ?? new JsonArray();
    issue["comments"].AsArray().Add(comment);
    return Json(comment.DeepClone(), 201);
});
// Every status of the workflow is a transition of the same name.
app.MapGet("/rest/api/2/issue/{key}/transitions", (string key) =>
    Json(new JsonObject { ["transitions"] = new JsonArray(Array(jira, "statuses").Select((s, n) => (JsonNode)new JsonObject { ["id"] = $"{n + 1}", ["name"] = (string)s, ["to"] = new JsonObject { ["name"] = (string)s } }).ToArray()) }));
app.MapPost("/rest/api/2/issue/{key}/transitions", async (string key, HttpRequest request) =>
{
    var issue = FindIssue(key);
    var id = (string)(await Body(request))?["transition"]?["id"];
    var statuses = Array(jira, "statuses");
    // A key with no issue gets 400 here, where Jira answers 404.
    if (issue == null || !int.TryParse(id, out var n) || n < 1 || n > statuses.Count)
    {
        return JiraError(400, "Transition id is not valid for this issue.");
    }
    issue["status"] = (string)statuses[n - 1];
    return Results.NoContent();
});
app.MapGet("/rest/agile/1.0/board", (string projectKeyOrId) =>
    Json(new JsonObject { ["values"] = new JsonArray(Array(jira, "boards").Where(b => (string)b["project"] == projectKeyOrId).Select(b => b.DeepClone()).ToArray()) }));
app.MapGet("/rest/agile/1.0/board/{id}/sprint", (int id, string state) =>
    Json(new JsonObject { ["values"] = new JsonArray(Array(jira, "sprints").Where(s => (int)s["originBoardId"] == id && (state == null || (string)s["state"] == state)).Select(s => s.DeepClone()).ToArray()) }));
app.MapGet("/rest/agile/1.0/board/{id}/sprint/{sprintId}/issue", (int id, int sprintId) =>
    Json(new JsonObject { ["issues"] = new JsonArray(Issues().Where(i => Array(i, "sprints").Any(s => (int)s == sprintId)).Select(IssueJson).ToArray()) }));

// Time & Expense: the login form, and a good login's favorites.
var deltek = data["deltek"];
string LoginPage(string error) =>
    "<html><head><title>Time and Expense</title></head><body><h1>Time and Expense</h1>" +
    (error == null ? "" : $"<p id=\"loginError\">{WebUtility.HtmlEncode(error)}</p>") +
    "<form method=\"post\"><input id=\"uid\" name=\"uid\"><input id=\"passField\" name=\"pass\" type=\"password\">" +
    "<input id=\"dom\" name=\"dom\"><button id=\"loginButton\" type=\"submit\">Login</button></form></body></html>";
app.MapGet("/DeltekTC/welcome.msv", () => Results.Content(LoginPage(null), "text/html"));
app.MapPost("/DeltekTC/welcome.msv", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var user = Array(deltek, "users").FirstOrDefault(u => (string)u["user"] == form["uid"] && (string)u["password"] == form["pass"]
        && string.Equals((string)u["domain"], form["dom"], StringComparison.OrdinalIgnoreCase));
    if (user == null)
    {
        return Results.Content(LoginPage("Invalid user, password or domain."), "text/html");
    }
    var favorites = string.Concat(Array(user, "favorites").Select(f => $"<li class=\"favorite\">{WebUtility.HtmlEncode((string)f)}</li>"));
    return Results.Content($"<html><head><title>Timesheet</title></head><body><h1>Favorites</h1><ul id=\"favorites\">{favorites}</ul></body></html>", "text/html");
});

// Timular: activities behind the Bearer key.
var timular = data["timular"];
bool TimularKey(HttpRequest request) => request.Headers.Authorization.ToString() == "Bearer " + (string)timular?["key"];
app.MapGet("/timular/activities", (HttpRequest request) => !TimularKey(request) ? Results.Unauthorized()
    : Json(new JsonObject { ["activities"] = new JsonArray(Array(timular, "activities").Select((a, n) => (JsonNode)new JsonObject { ["id"] = $"{n + 1}", ["name"] = (string)a }).ToArray()) }));
app.MapPost("/timular/activities", async (HttpRequest request) =>
{
    if (!TimularKey(request))
    {
        return Results.Unauthorized();
    }
    var name = (string)(await Body(request))?["name"];
    if (string.IsNullOrEmpty(name))
    {
        return Json(new JsonObject { ["message"] = "name is required" }, 400);
    }
    var activities = Array(timular, "activities");
    activities.Add(name);
    timular["activities"] = activities;
    return Json(new JsonObject { ["id"] = $"{activities.Count}", ["name"] = name }, 201);
});

// ArcGIS REST: a service's layers and a layer's fields.
JsonNode Service(string name) => data["arcgis"]?["services"]?[name];
// JSON comes back whatever f asks for, where ArcGIS REST gives an HTML page unless f=json is sent.
app.MapGet("/arcgis/rest/services/{name}/MapServer", (string name) => Service(name) is JsonNode s
    ? Json(new JsonObject { ["layers"] = new JsonArray(Array(s, "layers").Select(l => (JsonNode)new JsonObject { ["id"] = (int)l["id"], ["name"] = (string)l["name"] }).ToArray()) })
    : Results.NotFound());
app.MapGet("/arcgis/rest/services/{name}/MapServer/{id:int}", (string name, int id) =>
    Array(Service(name), "layers").FirstOrDefault(l => (int)l["id"] == id) is JsonNode l ? Json(l.DeepClone()) : Results.NotFound());

// OAuth sign-in: any .../authorize sends the browser back with a new code, .../token trades it once.
var codes = new HashSet<string>();
app.MapGet("/{**path}", (string path, string redirect_uri) =>
{
    if (!path.TrimEnd('/').EndsWith("authorize") || string.IsNullOrEmpty(redirect_uri))
    {
        return Results.NotFound();
    }
    var code = Guid.NewGuid().ToString("N");
    codes.Add(code);
    // No state is passed back, where OAuth 2.0 returns any state the authorize request carried.
    return Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + "code=" + code);
});
app.MapPost("/{**path}", async (string path, HttpRequest request) =>
{
    if (!path.TrimEnd('/').EndsWith("token"))
    {
        return Results.NotFound();
    }
    var form = await request.ReadFormAsync();
    // Only grant_type and code are checked; client_id and redirect_uri, which OAuth 2.0 requires
    // to match the authorize request, are not read.
    if (form["grant_type"] != "authorization_code" || !codes.Remove(form["code"]))
    {
        return Json(new JsonObject { ["error"] = "invalid_grant" }, 400);
    }
    return Json(new JsonObject { ["access_token"] = "at-" + Guid.NewGuid().ToString("N"), ["token_type"] = "bearer", ["expires_in"] = 7200 });
});

app.Run();
