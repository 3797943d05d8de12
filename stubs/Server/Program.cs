// Stand-in for the app's REST backend (not available here): starts the server on loopback.
JALRONO.Server.ServerHost.Create(args).Run();
