// Stand-in for the LanriDor API server: builds the program, its sign-in gate and its sign-in paths.
using LanriDor.Contracts;

namespace LanriDor.ApiStandIn;

/// <summary>
/// Builds the stand-in. Configuration keys, from the command line, the environment or the
/// settings file:
/// <list type="bullet">
/// <item><c>settings</c> — the settings file (default <c>standin.json</c> in the working folder);</item>
/// <item><c>urls</c> — where it listens (default <see cref="DefaultUrl"/>); loopback only.
/// Port 0 takes a free port: read <c>app.Urls</c> after <c>StartAsync</c>;</item>
/// <item>any key of <see cref="StandInSettings"/>, overriding the file.</item>
/// </list>
/// A test reads the last sign-in code from <c>app.Services.GetRequiredService&lt;SignIn&gt;().LastCode</c>.
/// </summary>
public static class StandIn
{
    public const string DefaultUrl = "http://127.0.0.1:5087";

    private const string ListenerKey = "StandIn.Listener";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        var settingsPath = Path.GetFullPath(builder.Configuration["settings"] ?? "standin.json", builder.Environment.ContentRootPath);
        if (!File.Exists(settingsPath))
            throw new FileNotFoundException($"No settings at {settingsPath}; give one with --settings <path>.", settingsPath);
        // The environment and the command line are added again after the file, so they win over it.
        builder.Configuration.AddJsonFile(settingsPath, optional: false, reloadOnChange: false)
            .AddEnvironmentVariables()
            .AddCommandLine(args);
        var settings = builder.Configuration.Get<StandInSettings>() ?? new StandInSettings();
        settings.Resolve(Path.GetDirectoryName(settingsPath)!);

        var urls = builder.Configuration["urls"] ?? DefaultUrl;
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || !(address.IsLoopback || address.Host == "localhost"))
                throw new InvalidOperationException($"The stand-in listens on the loopback address only, not on {url}.");
        }
        builder.WebHost.UseUrls(urls);
        // One line per request is more than a stand-in needs; "Logging:LogLevel:…" settings still apply.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        builder.Services.AddProblemDetails();
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton<SignIn>();
        builder.Services.AddSingleton<Library>();
        builder.Services.AddSingleton<Listening>();
        builder.Services.AddSingleton<Jobs>();
        builder.Services.AddSingleton<LibraryJobs>();

        var app = builder.Build();
        app.Logger.LogInformation("Settings from {Path}.", settingsPath);
        app.Services.GetRequiredService<Library>().Load();

        app.UseExceptionHandler();
        app.Use(Gate);
        MapSession(app);
        var api = app.MapGroup("api");
        var admin = app.MapGroup("api").AddEndpointFilter(async (invocation, next) =>
            invocation.HttpContext.Listener().IsAdmin
                ? await next(invocation)
                : Results.Problem(detail: "Only an administrator may do this.", statusCode: StatusCodes.Status403Forbidden));
        LibraryApi.Map(api);
        AdminApi.Map(admin);
        return app;
    }

    /// <summary>The listener whose token the request carries; set by the gate for every api/ path but the sign-in ones.</summary>
    public static ListenerSettings Listener(this HttpContext context) => (ListenerSettings)context.Items[ListenerKey]!;

    /// <summary>Every api/ path but api/session… answers 401 without a good bearer token.</summary>
    private static async Task Gate(HttpContext context, RequestDelegate next)
    {
        var path = context.Request.Path;
        if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/session"))
        {
            var listener = context.RequestServices.GetRequiredService<SignIn>().Listener(context.Request.Headers.Authorization);
            if (listener is null)
            {
                context.Response.Headers.WWWAuthenticate = "Bearer";
                await Results.Problem(detail: "Sign in first: this needs a good Authorization: Bearer token.",
                    statusCode: StatusCodes.Status401Unauthorized).ExecuteAsync(context);
                return;
            }
            context.Items[ListenerKey] = listener;
        }
        await next(context);
    }

    private static void MapSession(WebApplication app)
    {
        // The same answer whether or not the address belongs to anyone.
        app.MapPost("api/session/code", (RequestCodeDto request, SignIn signIn) =>
        {
            if (string.IsNullOrWhiteSpace(request.Destination))
                return Results.Problem(detail: "Give an e-mail address or a phone number.", statusCode: StatusCodes.Status400BadRequest);
            signIn.RequestCode(request.Destination);
            return Results.Ok();
        });

        app.MapPost("api/session/token", (CodeDto request, SignIn signIn) =>
            signIn.Trade(request.Destination ?? string.Empty, request.Code ?? string.Empty) is { } token
                ? Results.Ok(token)
                : Results.Problem(detail: "That code does not match the address, or it has expired.", statusCode: StatusCodes.Status401Unauthorized));

        app.MapGet("api/session", (HttpContext context, SignIn signIn) =>
            signIn.Listener(context.Request.Headers.Authorization) is { } listener
                ? new SessionDto(true, listener.DisplayName, listener.IsAdmin)
                : new SessionDto(false, null, false));
    }
}
