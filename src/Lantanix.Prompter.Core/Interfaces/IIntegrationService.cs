namespace Lantanix.Prompter.Core.Interfaces
{
    using System;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Lantanix.Prompter.Core.Enums;
    using Lantanix.Prompter.Core.Models;

    /// <summary>
    /// Integration service — TCP-сервер для керування програмою з інших програм
    /// (OBS, Stream Deck тощо).
    /// </summary>
    public partial interface IIntegrationService
    {
        /// <summary>
        /// Gets a value indicating whether TCP server is running.
        /// </summary>
        bool IsTcpServerRunning { get; }

        /// <summary>
        /// Starts TCP server on specified port.
        /// </summary>
        Task StartTcpServerAsync(int port);

        /// <summary>
        /// Stops TCP server.
        /// </summary>
        Task StopTcpServerAsync();

        /// <summary>
        /// Gets the current TCP server state.
        /// </summary>
        TcpServerState CurrentState { get; set; }

        /// <summary>
        /// Event raised when TCP server state changes.
        /// </summary>
        event EventHandler<TcpServerState> TcpServerStateChanged;
    }

    /// <summary>
    /// Prompter state reported by the TCP server.
    /// </summary>
    public class TcpServerState
    {
        /// <summary>
        /// Gets or sets a value indicating whether prompter is running.
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether prompter is paused.
        /// </summary>
        public bool IsPaused { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether prompter is stopped.
        /// </summary>
        public bool IsStopped { get; set; }

        /// <summary>
        /// Gets or sets the current block index.
        /// </summary>
        public int BlockIndex { get; set; }

        /// <summary>
        /// Gets or sets the total number of blocks.
        /// </summary>
        public int TotalBlocks { get; set; }

        /// <summary>
        /// Gets or sets the position percentage.
        /// </summary>
        public double PositionPercent { get; set; }

        /// <summary>
        /// Gets or sets the scroll speed in milliseconds.
        /// </summary>
        public int SpeedMs { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether ON AIR mode is active.
        /// </summary>
        public bool IsOnAir { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether phone interview mode is active.
        /// </summary>
        public bool IsPhone { get; set; }

        /// <summary>
        /// Gets or sets the formatted timer value.
        /// </summary>
        public string TimerValue { get; set; }
    }
}
