// Stand-in for the remote-desktop gateway: start it with
// dotnet run --project stubs/Gateway -- --urls http://127.0.0.1:5080
DorroBex.Stubs.GatewayStub.Build(args).Run();
