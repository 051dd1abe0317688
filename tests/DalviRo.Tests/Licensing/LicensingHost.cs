using System.Net;
using System.Net.Sockets;
using DalviRo.Licensing;
using Newtonsoft.Json;

namespace DalviRo.Tests.Licensing;

/// <summary>
/// Starts the refusing licence-server stand-in once on a free 127.0.0.1 port, and runs code with a
/// licence config, written beside the loaded licensing DLL, that points at it or at a given port.
/// Callers change that file and the console: they run in <see cref="ProcessWideState"/>.
/// </summary>
internal static class LicensingHost
{
    public static readonly int ServerPort = FreePort();

    private static readonly HttpListener Server = LicenseServer.Program.Start(ServerPort);

    /// <summary>Where TokenStorage keeps its files under the redirected profile.</summary>
    public static string LicensesFolder => Path.Combine(ProcessWideState.Profile, "config", "DalviRo", "Licenses");

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A config whose server is the stand-in, or <paramref name="port"/>.</summary>
    public static string Config(int? port = null) =>
        JsonConvert.SerializeObject(new LicenseServerConfig { BaseUrl = $"http://127.0.0.1:{port ?? ServerPort}", RequestTimeoutSeconds = 5 });

    /// <summary>A manager for <paramref name="productId"/> whose server is the stand-in, or <paramref name="port"/>.</summary>
    public static LicenseManager Manager(string productId, int? port = null) =>
        Run(Config(port), () => new LicenseManager(productId, "1.0.0")).Result;

    /// <summary>Runs <paramref name="action"/> with <paramref name="config"/> as the licence config beside the licensing DLL, then puts back what was there; gives what it returned and printed.</summary>
    public static (T Result, string Printed) Run<T>(string config, Func<T> action)
    {
        string path = Path.Combine(Path.GetDirectoryName(typeof(LicenseManager).Assembly.Location), "raldalia-license-config.json");
        byte[] shipped = File.Exists(path) ? File.ReadAllBytes(path) : null;
        File.WriteAllText(path, config);
        var (console, printed) = (Console.Out, new StringWriter());
        Console.SetOut(printed);
        try
        {
            return (action(), printed.ToString());
        }
        finally
        {
            if (shipped == null) File.Delete(path); else File.WriteAllBytes(path, shipped);
            Console.SetOut(console);
        }
    }
}
