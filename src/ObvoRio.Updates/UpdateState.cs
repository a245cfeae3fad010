using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ObvoRio.Updates
{
    /// <summary>
    /// The local update state: what this installation has seen and decided.
    /// </summary>
    public sealed class UpdateState
    {
        /// <summary>The newest signed <c>issued_at</c> seen per
        /// product/channel, for the policy anti-rollback rule.</summary>
        [JsonProperty("policy_issued_at")]
        public Dictionary<string, DateTimeOffset> PolicyIssuedAt { get; set; } =
            new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        [JsonProperty("last_heartbeat_utc")]
        public DateTimeOffset? LastHeartbeatUtc { get; set; }

        /// <summary>The version an apply was started for; resolved on the
        /// next boot.</summary>
        [JsonProperty("pending_install")]
        public string PendingInstall { get; set; }

        [JsonProperty("skipped_version")]
        public string SkippedVersion { get; set; }

        /// <summary>No prompt before this time ("remind me later").</summary>
        [JsonProperty("remind_after_utc")]
        public DateTimeOffset? RemindAfterUtc { get; set; }

        [JsonProperty("last_successful_check_utc")]
        public DateTimeOffset? LastSuccessfulCheckUtc { get; set; }

        /// <summary>The first check attempt since the last one that got
        /// through; null while checks succeed.</summary>
        [JsonProperty("first_failed_check_utc")]
        public DateTimeOffset? FirstFailedCheckUtc { get; set; }
    }

    /// <summary>
    /// The JSON file holding <see cref="UpdateState"/>. A missing or
    /// unreadable file reads as a fresh state.
    /// </summary>
    public sealed class UpdateStateStore
    {
        private readonly string _path;
        private readonly object _gate = new object();

        public UpdateStateStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public UpdateState Load()
        {
            lock (_gate)
            {
                try
                {
                    if (File.Exists(_path))
                    {
                        var state = JsonConvert.DeserializeObject<UpdateState>(File.ReadAllText(_path, Encoding.UTF8));
                        if (state != null)
                        {
                            state.PolicyIssuedAt = state.PolicyIssuedAt ?? new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
                            return state;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) { }
                return new UpdateState();
            }
        }

        public void Save(UpdateState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            lock (_gate)
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_path, JsonConvert.SerializeObject(state, Formatting.Indented), new UTF8Encoding(false));
            }
        }

        /// <summary>Load, change and save as one step.</summary>
        public void Update(Action<UpdateState> change)
        {
            lock (_gate)
            {
                var state = Load();
                change(state);
                Save(state);
            }
        }
    }
}
