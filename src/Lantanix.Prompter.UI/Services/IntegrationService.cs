/*
 * Sends the app's prompter, timer and output events as JSON webhooks and passes state on to
 * connected TCP clients. Settings are read through the settings service at construction and on
 * ReloadSettings, and their webhook part decides whether anything is sent. Each Send method builds
 * an event with CreateBaseEvent, which stamps it with the current session id and UTC time, fills
 * in its own section, and hands it to SendEventAsync. SendEventAsync filters by event type,
 * serializes, signs, posts with retries and reports each outcome through EventSent or EventFailed.
 * StartSession should run before other sends so that events carry a session id; EndSession clears
 * it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.UI.Services
{
    public class IntegrationService : IIntegrationService, IDisposable
    {
        private readonly ISettingsService _settingsService;
        private readonly ITcpServerService _tcpServer;
        private readonly HttpClient _httpClient;
        private readonly JsonSerializerSettings _jsonSettings;
        /// <summary>
        /// Replaced wholesale by LoadSettings and not null after construction, because a missing
        /// Integration section falls back to a new IntegrationSettings.
        /// </summary>
        private IntegrationSettings _settings;
        /// <summary>
        /// Null until StartSession and again after EndSession; CreateBaseEvent copies it into each
        /// event, so events sent outside a session carry no id, and the null-ignoring serializer
        /// drops the field.
        /// </summary>
        private string _sessionId;
        /// <summary>
        /// Starts as an empty state so that CurrentState is non-null before anything assigns it.
        /// </summary>
        private TcpServerState _currentState = new TcpServerState();

        public string SessionId => _sessionId;
        /// <summary>
        /// Only a turned-on webhook with a non-blank URL counts; the per-event-type filter is
        /// applied later in SendEventAsync.
        /// </summary>
        public bool IsEnabled => _settings?.Webhook?.IsEnabled == true && !string.IsNullOrWhiteSpace(_settings?.Webhook?.Url);

        public event EventHandler<IntegrationEventSentArgs> EventSent;
        public event EventHandler<IntegrationEventFailedArgs> EventFailed;
        public event EventHandler<TcpServerState> TcpServerStateChanged;

        public bool IsTcpServerRunning => _tcpServer.IsRunning;

        /// <summary>
        /// Setting the state sends it to every TCP client and raises TcpServerStateChanged.
        /// </summary>
        public TcpServerState CurrentState
        {
            get => _currentState;
            set
            {
                _currentState = value;
                // A null state is not broadcast, yet the event below still fires with null.
                if (value != null) _tcpServer.BroadcastState(value);
                TcpServerStateChanged?.Invoke(this, value);
            }
        }

        public IntegrationService(ISettingsService settingsService, ITcpServerService tcpServer)
        {
            _settingsService = settingsService;
            _tcpServer = tcpServer;
            _httpClient = new HttpClient();
            // camelCase names and omitted null sections give the payload its wire shape;
            // timestamps come from DateTime.UtcNow, so the trailing Z in the format matches UTC.
            _jsonSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatString = "yyyy-MM-ddTHH:mm:ssZ"
            };
            // Must run before the timeout check below, which reads _settings.Webhook.
            LoadSettings();

            // HttpClient takes a timeout only before its first request, so a new one applies at the next start.
            if (_settings.Webhook != null && _settings.Webhook.TimeoutMs > 0)
            {
                _httpClient.Timeout = TimeSpan.FromMilliseconds(_settings.Webhook.TimeoutMs);
            }
        }

        private void LoadSettings()
        {
            var appSettings = _settingsService.Load();
            _settings = appSettings.Integration ?? new IntegrationSettings();
        }

        /// <summary>
        /// Reads the saved settings again and restarts the TCP server with them (stopped when it is off).
        /// </summary>
        public void ReloadSettings()
        {
            LoadSettings();
            // Stop and Start run synchronously and return completed tasks, so discarding them
            // still stops the old server before a new one starts with the reloaded port and
            // password.
            _ = StopTcpServerAsync();
            if (_settings.TcpServer?.IsEnabled == true) _ = StartTcpServerAsync(_settings.TcpServer.Port);
        }

        public Task StartTcpServerAsync(int port)
        {
            // The password comes from the settings loaded last, so callers pass only the port.
            _tcpServer.Start(port, _settings?.TcpServer?.Password);
            return Task.CompletedTask;
        }

        public Task StopTcpServerAsync()
        {
            _tcpServer.Stop();
            return Task.CompletedTask;
        }

        public void StartSession()
        {
            // A dashless GUID is 32 hex digits and the first 12 are kept; the id is set before the
            // started event is built so that event carries it.
            _sessionId = Guid.NewGuid().ToString("N").Substring(0, 12);
            
            // Checked here as well as in SendEventAsync so that no event object is built when this
            // type is turned off.
            if (IsEnabled && _settings.Webhook.EnabledEvents.Contains(IntegrationEventType.SessionStarted))
            {
                var evt = CreateBaseEvent(IntegrationEventType.SessionStarted, "session.started");
                _ = SendEventAsync(evt);
            }
        }

        public void EndSession()
        {
            if (IsEnabled && _settings.Webhook.EnabledEvents.Contains(IntegrationEventType.SessionEnded))
            {
                var evt = CreateBaseEvent(IntegrationEventType.SessionEnded, "session.ended");
                // On exit the HttpClient is disposed next: wait a little for this last send, off the UI context.
                Task.Run(() => SendEventAsync(evt)).Wait(TimeSpan.FromSeconds(3));
            }
            // Cleared only after the ended event was created, so that event still carries the id;
            // a send that outlasts the 3-second wait keeps running in the background.
            _sessionId = null;
        }

        private IntegrationEvent CreateBaseEvent(IntegrationEventType eventType, string eventName)
        {
            return new IntegrationEvent
            {
                Event = eventName,
                EventType = eventType,
                Timestamp = DateTime.UtcNow,
                SessionId = _sessionId
            };
        }

        public async Task SendEventAsync(IntegrationEvent evt)
        {
            if (!IsEnabled) return;

            // Not null here, because IsEnabled above already required an enabled webhook.
            var webhook = _settings.Webhook;
            if (!webhook.EnabledEvents.Contains(evt.EventType)) return;

            // The signature covers this exact string and the same text is posted, so a receiver
            // must check the raw body rather than a re-serialized one.
            var json = JsonConvert.SerializeObject(evt, _jsonSettings);

            string signature = null;
            if (!string.IsNullOrWhiteSpace(webhook.SecretKey))
            {
                // Computed once and reused for every retry, since the body does not change between
                // attempts.
                signature = ComputeHmacSignature(json, webhook.SecretKey);
            }

            int attempts = 0;
            // Example: RetryOnFailure with MaxRetries 2 gives 3 attempts; with retries off there
            // is exactly one attempt.
            int maxAttempts = webhook.RetryOnFailure ? webhook.MaxRetries + 1 : 1;

            while (attempts < maxAttempts)
            {
                attempts++;
                try
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    if (signature != null)
                        content.Headers.Add("X-Webhook-Signature", signature);

                    var response = await _httpClient.PostAsync(webhook.Url, content);

                    // A non-success status does not throw, so it is reported here; network errors
                    // and timeouts land in the catch below. Each failed attempt raises EventFailed
                    // with its 1-based attempt number, and a success stops the loop.
                    if (response.IsSuccessStatusCode)
                    {
                        EventSent?.Invoke(this, new IntegrationEventSentArgs
                        {
                            Event = evt,
                            ResponseCode = (int)response.StatusCode
                        });
                        break;
                    }
                    else
                    {
                        EventFailed?.Invoke(this, new IntegrationEventFailedArgs
                        {
                            Event = evt,
                            Error = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}",
                            AttemptNumber = attempts
                        });
                    }
                }
                catch (Exception ex)
                {
                    EventFailed?.Invoke(this, new IntegrationEventFailedArgs
                    {
                        Event = evt,
                        Error = ex.Message,
                        AttemptNumber = attempts
                    });
                }

                // The back-off grows linearly and no wait follows the last attempt, e.g. 3
                // attempts wait 1 s after the first failure and 2 s after the second.
                if (attempts < maxAttempts)
                {
                    await Task.Delay(1000 * attempts);
                }
            }
        }

        private string ComputeHmacSignature(string payload, string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                // Lowercase hex of the 32-byte hash behind a "sha256=" prefix, 71 characters in
                // all.
                return "sha256=" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private BlockInfo CreateBlockInfo(string? text)
        {
            // Null or empty text yields no block section at all, and the null-ignoring serializer
            // then leaves it out of the JSON.
            if (string.IsNullOrEmpty(text)) return null;

            var webhook = _settings.Webhook;
            // Words are split on spaces and line breaks only, so tab-separated words count as one.
            var words = text.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;

            // Full text is sent only when IncludeBlockText and IncludeFullText are both on;
            // IncludeBlockText alone sends a preview, e.g. 250 characters with TextPreviewLength
            // 100 give the first 100 plus "...". Counts are always filled, and the read time
            // assumes 2.5 words a second, so 12 words give ceil(4.8) = 5 s.
            return new BlockInfo
            {
                Text = webhook.IncludeBlockText && webhook.IncludeFullText ? text : null,
                TextPreview = webhook.IncludeBlockText && !webhook.IncludeFullText 
                    ? (text.Length > webhook.TextPreviewLength ? text.Substring(0, webhook.TextPreviewLength) + "..." : text)
                    : null,
                WordCount = words,
                CharCount = text.Length,
                EstimatedReadTimeSec = (int)Math.Ceiling(words / 2.5)
            };
        }

        /// <summary>
        /// Only the block's Text is used: CreateBlockInfo recomputes the counts and applies the
        /// text switches, and the project is attached only when IncludeProjectName is on.
        /// </summary>
        public async Task SendPrompterStartedAsync(PrompterState prompter, BlockInfo block, ProjectInfo project = null)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.PrompterStarted, "prompter.started");
            evt.Prompter = prompter;
            evt.Block = CreateBlockInfo(block?.Text);
            evt.Project = _settings.Webhook.IncludeProjectName ? project : null;

            await SendEventAsync(evt);
        }

        public async Task SendPrompterPausedAsync(PrompterState prompter, BlockInfo block)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.PrompterPaused, "prompter.paused");
            evt.Prompter = prompter;
            evt.Block = CreateBlockInfo(block?.Text);

            await SendEventAsync(evt);
        }

        public async Task SendPrompterStoppedAsync(PrompterState prompter)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.PrompterStopped, "prompter.stopped");
            evt.Prompter = prompter;

            await SendEventAsync(evt);
        }

        public async Task SendPrompterBlockChangedAsync(PrompterState prompter, BlockInfo block)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.PrompterBlockChanged, "prompter.block_changed");
            evt.Prompter = prompter;
            evt.Block = CreateBlockInfo(block?.Text);

            await SendEventAsync(evt);
        }

        public async Task SendPrompterCompletedAsync(PrompterState prompter, int totalDurationSec)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.PrompterCompleted, "prompter.completed");
            evt.Prompter = prompter;

            await SendEventAsync(evt);
        }

        public async Task SendPrompterSpeedChangedAsync(PrompterState prompter, int oldSpeed, int newSpeed)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.PrompterSpeedChanged, "prompter.speed_changed");
            evt.Prompter = prompter;

            await SendEventAsync(evt);
        }

        public async Task SendPrompterTextLoadedAsync(ProjectInfo project, int totalBlocks, int totalWords)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.PrompterTextLoaded, "prompter.text_loaded");
            evt.Project = _settings.Webhook.IncludeProjectName ? project : null;
            // A state carrying only the block count is built here, since no prompter state is
            // passed in.
            evt.Prompter = new PrompterState { TotalBlocks = totalBlocks };

            await SendEventAsync(evt);
        }

        public async Task SendTimerStartedAsync(TimerState timer)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.TimerStarted, "timer.started");
            evt.Timer = timer;

            await SendEventAsync(evt);
        }

        public async Task SendTimerStoppedAsync(TimerState timer)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.TimerStopped, "timer.stopped");
            evt.Timer = timer;

            await SendEventAsync(evt);
        }

        public async Task SendTimerWarningAsync(TimerState timer, string warningLevel)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.TimerWarning, "timer.warning");
            evt.Timer = timer;
            // Sets the level on the caller's TimerState object itself before sending.
            evt.Timer.WarningLevel = warningLevel;

            await SendEventAsync(evt);
        }

        public async Task SendTimerCompletedAsync(TimerState timer)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.TimerCompleted, "timer.completed");
            evt.Timer = timer;

            await SendEventAsync(evt);
        }

        public async Task SendOutputOnAirChangedAsync(OutputState output)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.OutputOnAirChanged, "output.onair_changed");
            evt.Output = output;

            await SendEventAsync(evt);
        }

        public async Task SendOutputPhoneChangedAsync(OutputState output)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.OutputPhoneChanged, "output.phone_changed");
            evt.Output = output;

            await SendEventAsync(evt);
        }

        public async Task SendOutputMessageSentAsync(MessageInfo message, OutputState output)
        {
            if (!IsEnabled) return;

            var evt = CreateBaseEvent(IntegrationEventType.OutputMessageSent, "output.message_sent");
            evt.Message = message;
            evt.Output = output;

            await SendEventAsync(evt);
        }

        /// <summary>
        /// After disposal a later send throws inside SendEventAsync, which catches it and reports
        /// it through EventFailed.
        /// </summary>
        public void Dispose() => _httpClient?.Dispose();
    }
}
