// Stand-in for the Store service, which these machines lack: serves the base apps of an apps
// folder to StoreAppInstaller. Start: dotnet run --project stubs/StoreServer -- <appsDir> --urls <url>
StoreServer.StoreServerApp.Create(args).Run();
