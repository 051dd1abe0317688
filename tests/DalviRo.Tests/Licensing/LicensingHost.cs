using System.Net;
using System.Net.Sockets;
using DalviRo.Licensing;
using Newtonsoft.Json;

namespace DalviRo.Tests.Licensing;

/// <summary>
/// Starts the refusing licence-server stand-in once on a free 127.0.0.1 port, points this
/// process's application-data folders at a temp folder (so token and presence files never reach
/// the real profile), and builds LicenseManagers whose config, found by bare name in the current
/// directory, points at a given port.
/// </summary>
internal static class LicensingHost
{
    private static readonly object Gate = new();

    public static readonly string Root = Directory.CreateTempSubdirectory("dalviro-lic-").FullName;

    public static readonly int ServerPort;

    private static readonly HttpListener Server;

    static LicensingHost()
    {
        // The folders must exist, or the runtime reports no application-data folder at all.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        ServerPort = FreePort();
        Server = LicenseServer.Program.Start(ServerPort);
    }

    /// <summary>Where TokenStorage keeps its files under the redirected profile.</summary>
    public static string LicensesFolder => Path.Combine(Root, "config", "DalviRo", "Licenses");

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A manager for <paramref name="productId"/> whose server is the stand-in, or <paramref name="port"/>.</summary>
    public static LicenseManager Manager(string productId, int? port = null)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        var config = new LicenseServerConfig { BaseUrl = $"http://127.0.0.1:{port ?? ServerPort}", RequestTimeoutSeconds = 5 };
        File.WriteAllText(Path.Combine(folder, "raldalia-license-config.json"), JsonConvert.SerializeObject(config));
        lock (Gate)
        {
            var previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                return new LicenseManager(productId, "1.0.0");
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
        }
    }
}
