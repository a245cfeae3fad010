/*
 * Remote control over TCP (Stream Deck, OBS scripts and the like). A TcpListener on the configured
 * port takes one text command per line (START, PAUSE, STOP, NEXT, PREV, GOTO n, SPEED ms, ONAIR,
 * PHONE, STATUS) and raises CommandReceived with it; App.HandleTcpCommand acts on it. With a
 * password set, a client must first send "AUTH <password>": until then every line is refused with
 * an error line and nothing is broadcast to it. BroadcastState sends the state as one JSON line,
 * camelCase like the webhook payloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Lantanix.Prompter.Core.Interfaces;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// TCP-сервер для керування суфлером з інших програм: один рядок — одна команда.
/// </summary>
public class TcpServerService : ITcpServerService
{
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore
    };

    private readonly object _gate = new();
    private readonly List<Client> _clients = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private string? _password;

    public bool IsRunning => _listener != null;
    public int Port { get; private set; }

    public int ConnectedClients
    {
        get { lock (_gate) return _clients.Count; }
    }

    public event EventHandler<string>? CommandReceived;
    public event EventHandler<int>? ClientConnected;
    public event EventHandler<int>? ClientDisconnected;

    /// <summary>
    /// Запускає сервер; порт поза 1024-65535 або зайнятий порт записується в журнал,
    /// і сервер не стартує (IsRunning лишається false), щоб програма все одно запустилася.
    /// </summary>
    public void Start(int port, string? password = null)
    {
        Stop();
        if (port < 1024 || port > 65535)
        {
            AppLog.Warning("Tcp", $"Port {port} is outside 1024-65535; the TCP server is not started");
            return;
        }

        var listener = new TcpListener(IPAddress.Any, port);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            AppLog.Error("Tcp", $"The TCP server could not listen on port {port}", ex);
            return;
        }

        _password = string.IsNullOrEmpty(password) ? null : password;
        _listener = listener;
        Port = port;
        _cts = new CancellationTokenSource();
        _ = AcceptLoopAsync(listener, _cts.Token);
        AppLog.Info("Tcp", $"TCP server listening on port {port}");
    }

    /// <summary>
    /// Зупиняє сервер і закриває всіх клієнтів.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        _listener?.Stop();
        _listener = null;

        Client[] clients;
        lock (_gate) clients = _clients.ToArray();
        foreach (var client in clients)
            Drop(client);
    }

    public void BroadcastMessage(string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message + "\n");
        Client[] clients;
        lock (_gate) clients = _clients.ToArray();

        foreach (var client in clients)
        {
            if (client.IsAuthenticated && !Send(client, bytes))
                Drop(client);
        }
    }

    public void BroadcastState(TcpServerState state)
        => BroadcastMessage(JsonConvert.SerializeObject(state, Formatting.None, JsonSettings));

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient tcp;
            try
            {
                tcp = await listener.AcceptTcpClientAsync(token);
            }
            catch (Exception) // Stop: the listener is closed or the token cancelled
            {
                return;
            }

            _ = HandleClientAsync(tcp, token);
        }
    }

    private async Task HandleClientAsync(TcpClient tcp, CancellationToken token)
    {
        // A client that stops reading must not hold up a broadcast (and the UI thread) for long.
        tcp.SendTimeout = 2000;
        var client = new Client(tcp, isAuthenticated: _password == null);
        int count;
        lock (_gate)
        {
            _clients.Add(client);
            count = _clients.Count;
        }
        ClientConnected?.Invoke(this, count);

        try
        {
            using var reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
            string? line;
            while ((line = await reader.ReadLineAsync(token)) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;

                var parts = line.Split(' ', 2);
                if (parts[0].Equals("AUTH", StringComparison.OrdinalIgnoreCase))
                {
                    client.IsAuthenticated = _password == null || parts.Length > 1 && parts[1].Trim() == _password;
                    Send(client, Encoding.UTF8.GetBytes(client.IsAuthenticated ? "OK\n" : "ERROR Wrong password\n"));
                }
                else if (!client.IsAuthenticated)
                {
                    Send(client, Encoding.UTF8.GetBytes("ERROR Send AUTH <password> first\n"));
                }
                else
                {
                    CommandReceived?.Invoke(this, line);
                }
            }
        }
        catch (Exception ex) when (ex is not (IOException or ObjectDisposedException or OperationCanceledException))
        {
            AppLog.Warning("Tcp", "A TCP command could not be handled; the client is dropped", ex);
        }
        catch (Exception)
        {
            // The client went away or the server stopped.
        }
        finally
        {
            Drop(client);
        }
    }

    private static bool Send(Client client, byte[] bytes)
    {
        try
        {
            lock (client)
                client.Tcp.GetStream().Write(bytes, 0, bytes.Length);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Закриває клієнта і повідомляє нову кількість; повторний виклик нічого не робить.
    /// </summary>
    private void Drop(Client client)
    {
        int count;
        lock (_gate)
        {
            if (!_clients.Remove(client))
                return;
            count = _clients.Count;
        }

        client.Tcp.Dispose();
        ClientDisconnected?.Invoke(this, count);
    }

    private sealed class Client
    {
        public Client(TcpClient tcp, bool isAuthenticated)
        {
            Tcp = tcp;
            IsAuthenticated = isAuthenticated;
        }

        public TcpClient Tcp { get; }
        public bool IsAuthenticated { get; set; }
    }
}
