// Server stand-in: run with `dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080`.
SelsaLin.Server.ServerStandIn.Build(args).Run();
