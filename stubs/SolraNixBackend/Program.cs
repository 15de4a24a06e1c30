// Stand-in for the SolraNix backend service (it cannot be had here): an in-memory ASP.NET Core app
// that answers what HttpAdapter calls. Sign-in and billing are plain stand-ins (billing always
// answers unpaid), and the planner, standing in for the AI, takes the request's own text as the plan.
using System.Collections.Concurrent;
using System.Text.Json;

SolraNixBackend.Build(args).Run();

public static class SolraNixBackend
{
    /// <summary>Builds the app bound where --urls says; each --user NAME:PASSWORD is an account.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var store = new BackendStore();
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--user" && args[i + 1].Split(':', 2) is [var name, var password])
                store.Users[name] = new Account(name, null, password);

        // Every /v1 call but sign-in needs the bearer token of a session.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path;
            if (path.StartsWithSegments("/v1") && !path.StartsWithSegments("/v1/auth"))
            {
                var header = ctx.Request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ") || !store.Sessions.TryGetValue(header[7..], out var user))
                {
                    ctx.Response.StatusCode = 401;
                    await ctx.Response.WriteAsJsonAsync(new { error = "Sign in first." });
                    return;
                }
                ctx.Items["user"] = user;
            }
            await next();
        });

        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

        app.MapPost("/v1/auth/register", (JsonElement body) =>
        {
            var (name, email, password) = (Text(body, "username"), Text(body, "email"), Text(body, "password"));
            if (name is null || email is null || password is null)
                return Results.BadRequest(new { error = "Username, email and password are required." });
            var account = new Account(name, email, password);
            return store.Users.TryAdd(name, account)
                ? Results.Ok(store.SignIn(account))
                : Results.Conflict(new { error = "That username is taken." });
        });

        app.MapPost("/v1/auth/login", (JsonElement body) =>
        {
            var login = Text(body, "usernameOrEmail");
            var account = store.Users.Values.FirstOrDefault(a => a.Name == login || (a.Email != null && a.Email == login));
            return account != null && account.Password == Text(body, "password")
                ? Results.Ok(store.SignIn(account))
                : Results.Json(new { error = "Wrong username or password." }, statusCode: 401);
        });

        // Billing stand-in: unpaid, no credits.
        app.MapGet("/v1/me/subscription", () => Results.Ok(new { type = (int?)null, status = 0, credits = 0m }));

        app.MapGet("/v1/models", () => Results.Ok(new[]
        {
            new
            {
                id = "echo", displayName = "Echo planner", provider = "stand-in", tier = "stand-in",
                description = "Takes the request's own text as the plan.", isDefault = true,
            },
        }));

        app.MapPost("/v1/PlanJobs", (JsonElement body, HttpContext ctx) =>
        {
            var job = new PlanJob(Guid.NewGuid().ToString("N"), (string)ctx.Items["user"]!, body.Clone());
            store.Jobs[job.Id] = job;
            return Results.Ok(new { jobId = job.Id });
        });

        app.MapGet("/v1/PlanJobs/{id}", (string id, HttpContext ctx) =>
        {
            if (store.Find(id, ctx) is not { } job) return Results.NotFound(new { error = "No such job." });
            lock (job)
            {
                // Running on its first read, finished from the next.
                if (job.Status < 2) job.Status = job.Reads++ == 0 ? 1 : Plan(job);
                return Results.Ok(new { jobId = job.Id, status = job.Status, result = job.Result, error = job.Error });
            }
        });

        app.MapDelete("/v1/PlanJobs/{id}", (string id, HttpContext ctx) =>
        {
            if (store.Find(id, ctx) is not { } job) return Results.NotFound(new { error = "No such job." });
            lock (job) job.Status = 4;
            return Results.Ok(new { jobId = job.Id, status = job.Status });
        });

        return app;
    }

    /// <summary>
    /// The planner: the source is the previous script on a repair (it cannot repair code), else
    /// the feedback when given, else the prompt. In graph mode the source must be a gh-graph/1
    /// JSON object and becomes one emit_gh_graph call; otherwise one execute_rhino_code call.
    /// </summary>
    static int Plan(PlanJob job)
    {
        var request = job.Request;
        var source = (Text(request, "retryOfJobId") != null
            ? Text(request, "previousScript")
            : Text(request, "feedbackHint") ?? Text(request, "prompt")) ?? "";
        var graph = request.TryGetProperty("context", out var context) && Text(context, "rhino_mode") == "graph";
        if (!graph)
        {
            job.Result = Result("execute_rhino_code", JsonSerializer.SerializeToElement(new { code = source }));
            return 2;
        }
        try
        {
            using var doc = JsonDocument.Parse(source);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                job.Result = Result("emit_gh_graph", doc.RootElement.Clone());
                return 2;
            }
        }
        catch (JsonException) { }
        job.Error = "Graph mode needs a gh-graph/1 JSON object as the prompt.";
        return 3;
    }

    static object Result(string tool, JsonElement parameters)
        => new { success = true, calls = new[] { new { tool, @params = parameters } } };

    static string? Text(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
}

public sealed record Account(string Name, string? Email, string Password);

public sealed class PlanJob(string id, string owner, JsonElement request)
{
    public string Id { get; } = id;
    public string Owner { get; } = owner;
    public JsonElement Request { get; } = request;
    public DateTime Created { get; } = DateTime.UtcNow;
    public int Reads { get; set; }
    public int Status { get; set; }
    public object? Result { get; set; }
    public string? Error { get; set; }
}

public sealed class BackendStore
{
    public ConcurrentDictionary<string, Account> Users { get; } = new();
    public ConcurrentDictionary<string, string> Sessions { get; } = new();
    public ConcurrentDictionary<string, PlanJob> Jobs { get; } = new();

    public object SignIn(Account account)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        Sessions[token] = account.Name;
        return new { token, username = account.Name, email = account.Email, expiresAt = DateTime.UtcNow.AddDays(30) };
    }

    /// <summary>Another user's or an unknown job is not found.</summary>
    public PlanJob? Find(string id, HttpContext ctx)
        => Jobs.TryGetValue(id, out var job) && job.Owner == (string)ctx.Items["user"]! ? job : null;
}
