// A loopback stand-in for the services CylaTix calls — the sign-in service, the backend (check-in,
// tester mode, feedback), the update feed and the model files — used because the app's real hosts
// are placeholders. Start it with
//   dotnet run --project stubs/Server --urls http://127.0.0.1:5080
// and point the app at it with CYLATIX_SERVER_URL=http://127.0.0.1:5080.
CylaTix.Server.StandIn.Build(args).Run();
