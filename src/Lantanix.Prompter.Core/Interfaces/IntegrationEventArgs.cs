namespace Lantanix.Prompter.Core.Interfaces
{
    using System;
    using Lantanix.Prompter.Core.Models;

    /// <summary>
    /// Event args for a successfully sent integration event.
    /// </summary>
    public class IntegrationEventSentArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the sent event.
        /// </summary>
        public IntegrationEvent Event { get; set; }

        /// <summary>
        /// Gets or sets the response code.
        /// </summary>
        public int ResponseCode { get; set; }
    }

    /// <summary>
    /// Event args for a failed integration event.
    /// </summary>
    public class IntegrationEventFailedArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the failed event.
        /// </summary>
        public IntegrationEvent Event { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the attempt number.
        /// </summary>
        public int AttemptNumber { get; set; }
    }
}
