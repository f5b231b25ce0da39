// Stand-in for the WelbeLix API. Start: dotnet run --project stubs/ApiStandIn -- --urls http://127.0.0.1:5080
WelbeLix.ApiStandIn.StandInApi.Build(args).Run();
