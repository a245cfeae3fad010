/*
 * Tests TcpServerService with loopback clients. The constructor routes CommandReceived into
 * _commands, and ClientConnected and ClientDisconnected into _counts as "+n" and "-n", where n is
 * the client count after the change. Tests can then wait up to five seconds for each event in
 * order. The cases cover commands, state broadcasts, connection counts, the AUTH password gate,
 * bad ports, and restarts driven by IntegrationService settings. Dispose stops the server after
 * every test.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.UI.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

/// <summary>
/// Remote control as App uses it: TcpServerService on a free port, loopback clients, one line per command.
/// </summary>
[Collection(AppDataCollection.Name)]
public class TcpServerServiceTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    private readonly TcpServerService _server = new();
    private readonly BlockingCollection<string> _commands = new();
    private readonly BlockingCollection<string> _counts = new();
    private readonly int _port;

    public TcpServerServiceTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.CommandReceived += (_, line) => _commands.Add(line);
        _server.ClientConnected += (_, n) => _counts.Add("+" + n);
        _server.ClientDisconnected += (_, n) => _counts.Add("-" + n);
    }

    /// <summary>
    /// Returns null on timeout, so a missing event fails the next assertion instead of hanging the
    /// test.
    /// </summary>
    private static string? Next(BlockingCollection<string> queue)
        => queue.TryTake(out var item, Wait) ? item : null;

    private sealed class Client : IDisposable
    {
        private readonly TcpClient _tcp = new();
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public Client(int port)
        {
            _tcp.Connect(IPAddress.Loopback, port);
            // Reads throw after five seconds instead of blocking forever when the server sends
            // nothing.
            _tcp.ReceiveTimeout = 5000;
            _reader = new StreamReader(_tcp.GetStream());
            // AutoFlush pushes each line out as soon as it is written, and "\n" ends every line.
            _writer = new StreamWriter(_tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        public void Send(string line) => _writer.WriteLine(line);
        public string? Read() => _reader.ReadLine();
        public void Dispose() => _tcp.Dispose();
    }

    [Fact]
    public void CommandsStateAndClients_GoThroughTheServer()
    {
        _server.Start(_port);
        Assert.True(_server.IsRunning);

        using var first = new Client(_port);
        Assert.Equal("+1", Next(_counts));
        using var second = new Client(_port);
        Assert.Equal("+2", Next(_counts));
        Assert.Equal(2, _server.ConnectedClients);

        first.Send("GOTO 3");
        Assert.Equal("GOTO 3", Next(_commands));

        _server.BroadcastState(new TcpServerState { IsRunning = true, BlockIndex = 2, SpeedMs = 900, TimerValue = "00:01:00" });
        // The broadcast arrives as one JSON line with camelCase names, and both clients receive
        // the same object.
        var state = JObject.Parse(first.Read()!);
        Assert.True((bool)state["isRunning"]!);
        Assert.Equal(2, (int)state["blockIndex"]!);
        Assert.Equal("00:01:00", (string?)state["timerValue"]);
        Assert.Equal(state.ToString(), JObject.Parse(second.Read()!).ToString());

        // Disposing a client raises a disconnect that carries the count left, 1.
        first.Dispose();
        Assert.Equal("-1", Next(_counts));

        _server.Stop();
        // Stopping reports a count of 0 and closes the remaining connection, so that client's
        // ReadLine sees end of stream and returns null.
        Assert.Equal("-0", Next(_counts));
        Assert.False(_server.IsRunning);
        Assert.Null(second.Read());
    }

    [Fact]
    public void WithPassword_CommandsBeforeAuthAreRefused()
    {
        _server.Start(_port, "pw");
        using var client = new Client(_port);

        client.Send("START");
        Assert.StartsWith("ERROR", client.Read());
        // The broadcast goes out while the client is not yet authenticated. The next line the
        // client reads is still the ERROR reply to AUTH wrong, so the broadcast never reached it.
        _server.BroadcastMessage("not for strangers");
        client.Send("AUTH wrong");
        Assert.StartsWith("ERROR", client.Read());
        client.Send("AUTH pw");
        Assert.Equal("OK", client.Read());
        client.Send("STOP");

        Assert.Equal("STOP", Next(_commands));
        // Only STOP, sent after a successful AUTH, reaches CommandReceived. START and both AUTH
        // lines do not.
        Assert.Empty(_commands);
    }

    [Fact]
    public void PortOutOfRangeOrBusy_LeavesTheServerStopped()
    {
        // Port 1023 is below the range Start accepts, so the server stays off.
        _server.Start(1023);
        Assert.False(_server.IsRunning);

        _server.Start(_port);
        var other = new TcpServerService();
        // A second server trying to take a port already in use stays stopped and leaves the first
        // one running.
        other.Start(_port);

        Assert.False(other.IsRunning);
        Assert.True(_server.IsRunning);
    }

    [Fact]
    public void SavedSettings_RestartTheServerThroughTheIntegrationService()
    {
        using var data = new AppDataFolder();
        var settingsService = new JsonSettingsService();
        using var integration = new IntegrationService(settingsService, _server);
        var tcp = settingsService.Load().Integration.TcpServer;
        (tcp.IsEnabled, tcp.Port, tcp.Password) = (true, _port, "pw");

        integration.ReloadSettings();
        using (var client = new Client(_port))
        {
            client.Send("AUTH pw");
            Assert.Equal("OK", client.Read());
        }

        tcp.IsEnabled = false;
        // Disabling the server and reloading the settings stops it again.
        integration.ReloadSettings();
        Assert.False(_server.IsRunning);
    }

    public void Dispose() => _server.Stop();
}
