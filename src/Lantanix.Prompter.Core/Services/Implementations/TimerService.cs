/*
 * Drives a display clock that shows the time of day, counts up, counts down from a duration, or
 * shows time left until a target time of day. Start loads settings through UpdateSettings,
 * restarts a Stopwatch and launches a System.Threading.Timer. Every 100 ms its callback recomputes
 * CurrentValue and the color state, then raises Tick, plus ColorChanged when the color changes.
 * Pause and Resume stop and restart the Stopwatch, so paused time never counts as elapsed. Events
 * raised from the callback arrive on a thread-pool thread.
 */
namespace Lantanix.Prompter.Core.Services.Implementations
{
    using System;
    using System.Diagnostics;
    using Lantanix.Prompter.Core.Enums;
    using Lantanix.Prompter.Core.Interfaces;
    using Lantanix.Prompter.Core.Models;

    /// <summary>
    /// Service for managing timer/clock functionality.
    /// </summary>
    public class TimerService : ITimerService, IDisposable
    {
        private System.Threading.Timer _timer;
        private Stopwatch _stopwatch;
        private TimerSettings _settings;
        /// <summary>
        /// Value a countdown subtracts elapsed time from. It is set only when settings are applied
        /// while the timer is not running.
        /// </summary>
        private TimeSpan _startValue;
        private TimeSpan _pausedValue;
        /// <summary>
        /// Last color raised through ColorChanged, compared with each new state so the event fires
        /// only on a change.
        /// </summary>
        private TimerColorState _lastColorState;
        private bool _disposed;

        public event EventHandler<TimeSpan> Tick;
        public event EventHandler<TimerColorState> ColorChanged;
        public event EventHandler Started;
        public event EventHandler Stopped;

        public TimerMode Mode => _settings?.Mode ?? TimerMode.CurrentTime;
        public TimeSpan CurrentValue { get; private set; }
        public TimerColorState ColorState { get; private set; }
        public bool IsRunning { get; private set; }
        public bool IsPaused { get; private set; }

        public TimerService()
        {
            _stopwatch = new Stopwatch();
            _settings = new TimerSettings();
        }

        public void Start(TimerSettings settings)
        {
            if (_disposed)
            {
                return;
            }

            // A restart while running takes the new settings' start value, as a first start does.
            IsRunning = false;
            // IsRunning is cleared first so UpdateSettings takes its idle branch and resets
            // CurrentValue and _startValue from the new settings.
            this.UpdateSettings(settings);
            _stopwatch.Restart();
            IsRunning = true;
            IsPaused = false;

            // Tick every 100ms for smooth updates
            _timer?.Dispose();
            // A due time of 0 runs the first tick at once. The previous timer is disposed first,
            // so a restart never leaves two callbacks running.
            _timer = new System.Threading.Timer(OnTimerTick, null, 0, 100);

            Started?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateSettings(TimerSettings settings)
        {
            if (_disposed)
            {
                return;
            }

            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            // While running, only the settings object is swapped and the next tick recomputes from
            // the Stopwatch. A new countdown duration takes effect only at the next Start, because
            // _startValue stays unchanged.
            if (!IsRunning)
            {
                // Initialize starting value based on mode
                switch (_settings.Mode)
                {
                    case TimerMode.CurrentTime:
                        CurrentValue = DateTime.Now.TimeOfDay;
                        break;
                    case TimerMode.CountUp:
                        CurrentValue = TimeSpan.Zero;
                        _startValue = TimeSpan.Zero;
                        break;
                    case TimerMode.CountDown:
                        CurrentValue = _settings.CountdownDuration;
                        _startValue = _settings.CountdownDuration;
                        break;
                    case TimerMode.TimeRemaining:
                        CurrentValue = CalculateTimeRemaining();
                        break;
                }

                this.UpdateColorState();
            }

            // Raised in both branches so displays refresh immediately.
            Tick?.Invoke(this, CurrentValue);
        }

        public void Pause()
        {
            if (!IsRunning || IsPaused)
            {
                return;
            }

            // Stopping the Stopwatch freezes elapsed time. OnTimerTick also skips ticks while
            // paused, so even clock and time-remaining modes hold this value until Resume.
            _stopwatch.Stop();
            _pausedValue = CurrentValue;
            IsPaused = true;
        }

        public void Resume()
        {
            if (!IsRunning || !IsPaused)
            {
                return;
            }

            _stopwatch.Start();
            IsPaused = false;
        }

        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }

            _timer?.Dispose();
            _timer = null;
            _stopwatch.Stop();
            IsRunning = false;
            IsPaused = false;

            // Stopped comes before a final Tick carrying the last computed value.
            Stopped?.Invoke(this, EventArgs.Empty);
            Tick?.Invoke(this, CurrentValue);
        }

        public void Reset()
        {
            // Stop does nothing when idle, but the value and color are still reset. ColorState is
            // set directly, without raising ColorChanged.
            Stop();
            CurrentValue = TimeSpan.Zero;
            ColorState = _lastColorState = TimerColorState.Normal;
            Tick?.Invoke(this, CurrentValue);
        }

        private void OnTimerTick(object state)
        {
            if (_disposed || IsPaused)
            {
                return;
            }

            // Update current value based on mode
            this.UpdateCurrentValue();

            // Update color state
            this.UpdateColorState();

            // Notify subscribers
            Tick?.Invoke(this, CurrentValue);
        }

        private void UpdateCurrentValue()
        {
            switch (_settings.Mode)
            {
                case TimerMode.CurrentTime:
                    CurrentValue = DateTime.Now.TimeOfDay;
                    break;

                case TimerMode.CountUp:
                    CurrentValue = _stopwatch.Elapsed;
                    break;

                case TimerMode.CountDown:
                    // Calculate elapsed time
                    TimeSpan elapsed = _stopwatch.Elapsed;
                    // With a 5-minute duration and 5 min 30 s elapsed this gives -00:00:30, which
                    // GetColorState reports as Overtime.
                    CurrentValue = _startValue - elapsed;

                    // Allow negative values for overtime tracking
                    break;

                case TimerMode.TimeRemaining:
                    CurrentValue = CalculateTimeRemaining();
                    break;
            }
        }

        private TimeSpan CalculateTimeRemaining()
        {
            TimeSpan now = DateTime.Now.TimeOfDay;
            TimeSpan target = _settings.TargetTime;

            // A target of 10:00 at 12:00 gives -2 h, within the 12-hour window, so it stays
            // negative and reads as Overtime.
            TimeSpan remaining = target - now;
            // A target more than 12 hours behind is taken as the next day's (22:00 to 01:00 is 3 hours).
            if (remaining < TimeSpan.FromHours(-12)) remaining += TimeSpan.FromDays(1);
            return remaining;
        }

        private void UpdateColorState()
        {
            var newColorState = GetColorState(CurrentValue);
            if (newColorState != _lastColorState)
            {
                _lastColorState = newColorState;
                ColorState = newColorState;
                ColorChanged?.Invoke(this, newColorState);
            }
        }

        /// <summary>
        /// With the default thresholds of 2 and 1 minutes, 90 s gives Warning, 45 s Critical and 0
        /// Overtime. Checks run from most to least severe, so the first match wins.
        /// </summary>
        private TimerColorState GetColorState(TimeSpan value)
        {
            // Clock and count-up modes always stay normal (never go to red)
            if (_settings.Mode == TimerMode.CurrentTime || _settings.Mode == TimerMode.CountUp)
            {
                return TimerColorState.Normal;
            }

            // Overtime - past the end time
            if (value <= TimeSpan.Zero)
            {
                return TimerColorState.Overtime;
            }

            // Critical - less than critical threshold
            if (value < TimeSpan.FromMinutes(_settings.CriticalThresholdMinutes))
            {
                return TimerColorState.Critical;
            }

            // Warning - less than warning threshold
            if (value < TimeSpan.FromMinutes(_settings.WarningThresholdMinutes))
            {
                return TimerColorState.Warning;
            }

            return TimerColorState.Normal;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Setting the flag first makes later Start and UpdateSettings calls return early, and
            // a callback already queued skips its work.
            _disposed = true;
            _timer?.Dispose();
            _stopwatch?.Stop();
        }
    }
}
