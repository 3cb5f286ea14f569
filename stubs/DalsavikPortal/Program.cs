// Stand-in of the Dalsavik portal and release server, which can't be had, so that the TelleMex launcher runs
// against this machine: in-memory state seeded from seed.json, bound to 127.0.0.1 (appsettings.json "Urls").
// Start: dotnet run --project stubs/DalsavikPortal (builds the stand-in client stubs/DalsavikClient first).
// It also stands in for the game server's login port ("ServerHost":"LoginPort", 0 takes a free port): it accepts a
// connection and closes it, which is all the launcher's starter checks; the game protocol is not rebuilt.
using System.Net;
using System.Net.Sockets;
using DalsavikPortal;

var builder = WebApplication.CreateBuilder(args);
var state = PortalState.Load(Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["Seed"] ?? "seed.json"));
builder.Services.AddSingleton(state);
var app = builder.Build();
var login = new TcpListener(IPAddress.Parse(app.Configuration["ServerHost"]!), app.Configuration.GetValue<int>("LoginPort"));
login.Start();
app.Configuration["LoginPort"] = ((IPEndPoint)login.LocalEndpoint).Port.ToString();
_ = Task.Run(async () => { while (true) (await login.AcceptTcpClientAsync()).Dispose(); });

LauncherApi.Map(app, state);
Extras.Map(app, state);
Casino.Map(app, state);
Encyclopedia.Map(app, Path.Combine(app.Environment.ContentRootPath, "encyclopedia.json"));
Releases.Map(app);

app.Run();
