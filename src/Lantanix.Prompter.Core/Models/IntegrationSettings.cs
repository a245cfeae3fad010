namespace Lantanix.Prompter.Core.Models
{
    using System.Collections.Generic;
    using Lantanix.Prompter.Core.Enums;

    /// <summary>
    /// Integration settings for webhook.
    /// </summary>
    public class IntegrationSettings
    {
        /// <summary>
        /// Webhook configuration.
        /// </summary>
        public WebhookSettings Webhook { get; set; } = new WebhookSettings();

        /// <summary>
        /// TCP-сервер для управління програмою з інших програм (OBS, Stream Deck тощо).
        /// </summary>
        public TcpServerSettings TcpServer { get; set; } = new TcpServerSettings();
    }

    /// <summary>
    /// Налаштування TCP-сервера.
    /// </summary>
    public class TcpServerSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether TCP server is enabled.
        /// </summary>
        public bool IsEnabled { get; set; } = false;

        /// <summary>
        /// Gets or sets the listening port.
        /// </summary>
        public int Port { get; set; } = 5555;

        /// <summary>
        /// Gets or sets password for authentication (optional).
        /// </summary>
        public string Password { get; set; }
    }

    /// <summary>
    /// Webhook configuration.
    /// </summary>
    public class WebhookSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether webhook is enabled.
        /// </summary>
        public bool IsEnabled { get; set; } = false;

        /// <summary>
        /// Gets or sets the webhook URL.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the webhook secret key.
        /// </summary>
        public string SecretKey { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to включати full block text in events.
        /// </summary>
        public bool IncludeFullText { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether to включати block text preview in events.
        /// </summary>
        public bool IncludeBlockText { get; set; } = true;

        /// <summary>
        /// Gets or sets the maximum characters for text preview.
        /// </summary>
        public int TextPreviewLength { get; set; } = 200;

        /// <summary>
        /// Gets or sets a value indicating whether to include project name in events.
        /// </summary>
        public bool IncludeProjectName { get; set; } = true;

        /// <summary>
        /// Gets or sets the list of enabled event types.
        /// </summary>
        public HashSet<IntegrationEventType> EnabledEvents { get; set; } = new HashSet<IntegrationEventType>
        {
            IntegrationEventType.PrompterStarted,
            IntegrationEventType.PrompterPaused,
            IntegrationEventType.PrompterStopped,
            IntegrationEventType.PrompterBlockChanged,
            IntegrationEventType.PrompterCompleted,
            IntegrationEventType.OutputOnAirChanged,
            IntegrationEventType.OutputPhoneChanged,
            IntegrationEventType.OutputMessageSent
        };

        /// <summary>
        /// Gets or sets the timeout in milliseconds for webhook requests.
        /// </summary>
        public int TimeoutMs { get; set; } = 5000;

        /// <summary>
        /// Gets or sets a value indicating whether to retry on failure.
        /// </summary>
        public bool RetryOnFailure { get; set; } = true;

        /// <summary>
        /// Gets or sets the maximum number of retry attempts.
        /// </summary>
        public int MaxRetries { get; set; } = 3;
    }
}
