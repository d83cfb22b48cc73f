// Stand-ins for the servers Eldalia reaches and that can't be had here: the Cloud Backup server
// (CloudBackupStub) and the licence portal and API (LicenseStub), on ASP.NET Core's own web server.
//   dotnet run --project stubs/Eldalia.Stubs -- --urls http://127.0.0.1:5080
// then point ELDALIA_CLOUD_URL, ELDALIA_PORTAL_URL and ELDALIA_API_URL at that address.
Eldalia.Stubs.StubServers.Create(args).Run();

namespace Eldalia.Stubs
{
    public static class StubServers
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            new CloudBackupStub().Map(app);
            new LicenseStub().Map(app);
            return app;
        }
    }
}
