// Stand-in of the Dalsavik portal and release server, which can't be had, so that the TelleMex launcher runs
// against this machine: in-memory state seeded from seed.json, bound to 127.0.0.1 (appsettings.json "Urls").
// Start: dotnet run --project stubs/DalsavikPortal (builds the stand-in client stubs/DalsavikClient first).
using DalsavikPortal;

var builder = WebApplication.CreateBuilder(args);
var state = PortalState.Load(Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["Seed"] ?? "seed.json"));
builder.Services.AddSingleton(state);
var app = builder.Build();

LauncherApi.Map(app, state);
Extras.Map(app, state);
Casino.Map(app, state);
Encyclopedia.Map(app, Path.Combine(app.Environment.ContentRootPath, "encyclopedia.json"));
Releases.Map(app);

app.Run();
