// Stand-in for G2.Server (the game's online server, not in this repository): start-up, the WebSocket endpoint and the tick clock.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ALLATRO.Sim;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace G2.Server;

public sealed class StandInServer
{
    private readonly WebApplication _app;
    private readonly CancellationTokenSource _stop = new CancellationTokenSource();
    private Task _clock;

    public World World { get; } = new World();
    public int Port { get; }

    private StandInServer(int port)
    {
        Port = port;
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Map("/", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await new Session(World, socket).RunAsync(_stop.Token);
        });
    }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> and starts stepping the boards.</summary>
    public static async Task<StandInServer> Start(int port)
    {
        var server = new StandInServer(port);
        await server._app.StartAsync();
        server._clock = Task.Run(server.ClockAsync);
        return server;
    }

    public async Task StopAsync()
    {
        _stop.Cancel();
        try { await _clock; } catch (OperationCanceledException) { }
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>Steps every board at the rules' tick rate, catching up after a late wake.</summary>
    private async Task ClockAsync()
    {
        var watch = Stopwatch.StartNew();
        long done = 0;
        while (!_stop.IsCancellationRequested)
        {
            long due = watch.ElapsedMilliseconds * RuleSet.TicksPerSecond / 1000;
            for (; done < due; done++) World.Step();
            await Task.Delay(4, _stop.Token).ContinueWith(_ => { });
        }
    }

    public static async Task Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 7777;
        StandInServer server = await Start(port);
        Console.WriteLine("G2.Server stand-in listening on ws://127.0.0.1:" + port + "/ (Ctrl+C stops)");
        await server._app.WaitForShutdownAsync();
        await server.StopAsync();
    }
}
