using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Microsoft.Extensions.Hosting;
using SignService;
using SignService.Model;

namespace SignService.Tests;

/// <summary>
/// SignService started as stubs/ServiceHost starts it, from a config.sc written with Utils.ToAes256
/// in the working folder, on a free port.
/// </summary>
public sealed class RunningService : IAsyncDisposable
{
    private readonly IHost host;
    public readonly HttpClient Client;

    private RunningService(IHost host, HttpClient client)
    {
        this.host = host;
        Client = client;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WriteConfig(ConfigOptions options)
    {
        var ns = new XmlSerializerNamespaces();
        ns.Add("", "");
        using var writer = new Utf8StringWriter();
        new XmlSerializer(typeof(ConfigOptions)).Serialize(writer, options, ns);
        File.WriteAllBytes(Path.Combine(Directory.GetCurrentDirectory(), "config.sc"), Utils.ToAes256(writer.ToString()));
    }

    public static async Task<RunningService> Start(ConfigOptions options, HttpMessageHandler? handler = null)
    {
        options.Port = FreePort();
        WriteConfig(options);
        var host = ServiceHost.Program.CreateHostBuilder().Build();
        await host.StartAsync();
        string scheme = options.UseHTTPS ? "https" : "http";
        var client = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = new Uri($"{scheme}://127.0.0.1:{options.Port}/") };
        return new RunningService(host, client);
    }

    public async Task<HttpResponseMessage> GetToken(string password) =>
        await Client.GetAsync($"Request/GetToken?pass={Uri.EscapeDataString(password)}");

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await host.StopAsync();
        host.Dispose();
    }
}

internal static class ConfigFile
{
    /// <summary>
    /// The test host is not the program: .NET's config system is pointed at this assembly's config
    /// file, SignService's App.config, as the program's own would be.
    /// </summary>
    [ModuleInitializer]
    internal static void Use() => AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", typeof(ConfigFile).Assembly.Location + ".config");
}
