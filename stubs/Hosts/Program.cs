// Stand-ins for the outside web services (not the real servers), on loopback:
//   dotnet run --project stubs/Hosts --urls http://127.0.0.1:5080
Hosts.StandInHosts.Build(args).Run();
