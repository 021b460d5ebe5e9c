// Stand-in for the LanriDor API server: starts it from the command line.
// dotnet run --project stubs/LanriDorApi [-- --settings path] [--urls http://127.0.0.1:5087]
using LanriDor.ApiStandIn;

await StandIn.Create(args).RunAsync();
