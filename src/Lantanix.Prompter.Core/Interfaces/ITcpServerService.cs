using System;
using System.Net.Sockets;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Interface for TCP server service
    /// </summary>
    public interface ITcpServerService
    {
        /// <summary>
        /// Whether the server is running
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Current listening port
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Currently connected clients count
        /// </summary>
        int ConnectedClients { get; }

        /// <summary>
        /// Start TCP server on specified port
        /// </summary>
        /// <param name="port">Port number (1024-65535)</param>
        /// <param name="password">Optional password for authentication</param>
        void Start(int port, string password = null);

        /// <summary>
        /// Stop TCP server
        /// </summary>
        void Stop();

        /// <summary>
        /// Broadcast message to all connected clients
        /// </summary>
        /// <param name="message">Message to send</param>
        void BroadcastMessage(string message);

        /// <summary>
        /// Broadcast current prompter state to all connected clients
        /// </summary>
        /// <param name="state">Prompter state</param>
        void BroadcastState(TcpServerState state);

        /// <summary>
        /// Event raised when a command is received from a client
        /// </summary>
        event EventHandler<string> CommandReceived;

        /// <summary>
        /// Event raised when a client connects
        /// </summary>
        event EventHandler<int> ClientConnected;

        /// <summary>
        /// Event raised when a client disconnects
        /// </summary>
        event EventHandler<int> ClientDisconnected;
    }
}
