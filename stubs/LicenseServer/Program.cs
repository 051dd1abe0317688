// STAND-IN: not the Syvonor licence server. A small HttpListener program on 127.0.0.1 that
// lets the licensing code run end to end here, and that ALWAYS REFUSES: every endpoint answers
// Success=false with a refusing ResultCode and a message, and it never issues a key or a token.
// Usage: LicenseServer <port>
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("Usage: LicenseServer <port>");
            Environment.ExitCode = 2;
            return;
        }

        using var listener = Start(port);
        Console.WriteLine($"Refusing licence server stand-in listening on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/> and answers in the background until stopped.</summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(() => ServeAsync(listener));
        return listener;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var productId = ProductIdOf(await reader.ReadToEndAsync());
            var refusal = new Dictionary<string, object>
            {
                ["Success"] = false,
                ["ResultCode"] = "InvalidKey",
                ["Message"] = $"This licence server stand-in refuses every request ({context.Request.Url?.AbsolutePath} for '{productId}'): no licence, trial or device can be granted here.",
                ["SignedToken"] = null
            };

            var body = JsonSerializer.SerializeToUtf8Bytes(refusal);
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>The ProductId of a JSON request body, so a refusal says what it refused; empty when there is none.</summary>
    private static string ProductIdOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("ProductId", out var id) ? id.GetString() ?? "" : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }
}
