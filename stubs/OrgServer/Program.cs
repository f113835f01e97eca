// Stand-in for the identity server (the org) the service signs users in with: DirectAuth and the Idx
// stand-in's protocol on http://127.0.0.1:<port>/, for the users in orgserver.json beside this program;
// and the device SDK's enrollment and device-challenge endpoints.
// Usage: mono OrgServer.exe <port>
using System;
using System.IO;

namespace OrgServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: mono OrgServer.exe <port>");
                return 2;
            }

            var settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "orgserver.json");
            var settings = OrgSettings.Load(settingsPath);
            var server = new HttpServer(port);
            var pushes = new Pushes(server.BaseUrl);
            new PushEndpoints(pushes).AddTo(server);
            new DirectAuthEndpoints(settings, pushes).AddTo(server);
            new IdxEndpoints(settings, pushes).AddTo(server);
            new SdkEndpoints(settings, Json.Read<SdkSettingsFile>(File.ReadAllText(settingsPath)).Sdk, server.BaseUrl).AddTo(server);
            server.Run();
            return 0;
        }
    }
}
