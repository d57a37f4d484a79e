// Starts the stand-in Galvera API service, e.g.:
// dotnet run --project stubs/GalveraApi -- --urls http://localhost:5080 --Media example/media.json --Files example/files
GalveraStandIn.GalveraApiServer.Create(args).Run();
