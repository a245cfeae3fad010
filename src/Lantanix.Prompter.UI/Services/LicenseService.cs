/*
 * Decides whether the app runs as a full licence or as a restricted trial, and times each trial
 * session. At construction the stored licence is loaded and first-launch data is written once. A
 * saved activation code is then re-checked against the saved machine ID, and the current machine
 * ID is compared with the saved one. Activate hashes the current machine ID into the only code it
 * accepts and saves the result, while Deactivate drops back to trial. StartTrialSession runs a
 * one-second DispatcherTimer whose ticks raise TrialWarning and finally TrialExpired, and IsTrial,
 * IsActivated and IsExpired all read the shared licence object and the machine-mismatch flag.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;
using Newtonsoft.Json;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Сервіс ліцензування з прив'язкою до Machine ID та підтримкою Trial обмежень
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly ISettingsService _settingsService;
    private readonly IHardwareIdService _hardwareIdService;
    /// <summary>
    /// The one licence object every member reads and changes; it is replaced only in LoadLicense
    /// and written back whole by SaveLicense.
    /// </summary>
    private LicenseSettings _license;

    // Таймер для відстеження trial сесії (10 хвилин)
    private System.Windows.Threading.DispatcherTimer _sessionTimer;
    /// <summary>
    /// Set by StartTrialSession and cleared by StopTrialSession; SessionTimeRemaining measures
    /// elapsed time from it.
    /// </summary>
    private DateTime? _sessionStartTime;
    /// <summary>
    /// While false, the tick handler returns early and SessionTimeRemaining gives null, so a tick
    /// that still arrives after stopping does nothing.
    /// </summary>
    private bool _isSessionActive = false;

    // Секретний ключ для генерації/валідації активаційних кодів
    private const string LICENSE_SECRET = "LICENSE_SECRET_PLACEHOLDER";

    // Флаг для відстеження конфлікту Machine ID
    private bool _machineMismatch = false;

    /// <summary>
    /// Подія, що викликається коли trial сесія закінчується
    /// </summary>
    public event EventHandler<TrialExpiredEventArgs> TrialExpired;

    /// <summary>
    /// Подія попередження перед закінченням trial сесії
    /// </summary>
    public event EventHandler<TrialWarningEventArgs> TrialWarning;

    /// <summary>
    /// Конструктор сервісу ліцензування
    /// </summary>
    /// <param name="settingsService">Сервіс налаштувань</param>
    /// <param name="hardwareIdService">Сервіс генерації Hardware ID</param>
    public LicenseService(ISettingsService settingsService, IHardwareIdService hardwareIdService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _hardwareIdService = hardwareIdService ?? throw new ArgumentNullException(nameof(hardwareIdService));

        // LoadLicense needs both services assigned above and may write settings on a first launch;
        // the timer is only created here, so nothing is timed until StartTrialSession.
        LoadLicense();
        InitializeSessionTimer();
    }

    /// <summary>
    /// Завантажує інформацію про ліцензію з налаштувань
    /// </summary>
    private void LoadLicense()
    {
        var appSettings = _settingsService.Load();
        // Settings without a licence section fall back to a new LicenseSettings, so _license is
        // not null after this line.
        _license = appSettings.License ?? new LicenseSettings();

        // Якщо це перший запуск (немає FirstLaunchDate), ініціалізуємо trial і Machine ID
        if (!_license.FirstLaunchDate.HasValue)
        {
            _license.FirstLaunchDate = DateTime.Now;
            _license.MachineId = _hardwareIdService.GetMachineId();
            // The machine ID is captured here on the first run, or later by a successful Activate,
            // and it is the ID that stored activation codes are checked against on every later
            // load.
            SaveLicense();
        }

        // Повторно перевіряємо збережений активаційний код для збереженого Machine ID
        if ((_license.IsActivated || _license.Type != LicenseType.Trial) && !IsStoredActivationValid())
        {
            // The downgrade is made only in memory; nothing is saved here, so the stored record
            // keeps its old values until something else calls SaveLicense.
            _license.IsActivated = false;
            _license.Type = LicenseType.Trial;
            _license.ActivationCode = null;
            _license.ActivationDate = null;
        }

        // Перевіряємо чи Machine ID співпадає із збереженим (тільки якщо збережений ID надійний)
        _machineMismatch = _license.IsActivated &&
                          !string.IsNullOrEmpty(_license.MachineId) &&
                          _hardwareIdService.IsMachineIdReliable &&
                          !_hardwareIdService.ValidateMachineId(_license.MachineId);
    }

    /// <summary>
    /// Перевіряє чи збережений активаційний код відповідає збереженому Machine ID
    /// </summary>
    /// <returns>true якщо код правильний</returns>
    private bool IsStoredActivationValid()
    {
        // Both values must be present, so a licence marked Full without a stored code fails this
        // check and LoadLicense resets it to trial.
        if (string.IsNullOrEmpty(_license.ActivationCode) || string.IsNullOrEmpty(_license.MachineId))
            return false;

        // The code is rebuilt from the saved machine ID rather than the current one, so this only
        // checks that the stored code and ID belong together; a different machine is caught
        // separately by the mismatch flag.
        string expectedCode = GenerateLicenseCode(_license.MachineId);
        // Trimming and upper-casing match the normalisation in Activate, since GenerateLicenseCode
        // emits upper-case hex.
        return string.Equals(_license.ActivationCode.Trim().ToUpperInvariant(), expectedCode, StringComparison.Ordinal);
    }

    /// <summary>
    /// Зберігає інформацію про ліцензію в налаштування
    /// </summary>
    private void SaveLicense()
    {
        // Settings are reloaded first so that only the License section is replaced and other
        // settings saved in the meantime are kept.
        var appSettings = _settingsService.Load();
        appSettings.License = _license;
        _settingsService.Save(appSettings);
    }

    /// <summary>
    /// Ініціалізує таймер trial сесії
    /// </summary>
    private void InitializeSessionTimer()
    {
        // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so TrialWarning
        // and TrialExpired are raised on the thread that built this service.
        _sessionTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1) // Перевіряємо кожну секунду
        };
        _sessionTimer.Tick += OnSessionTimerTick;
    }

    /// <summary>
    /// Обробник тіка таймера trial сесії
    /// </summary>
    private void OnSessionTimerTick(object sender, EventArgs e)
    {
        // Ticks after activation or StopTrialSession are ignored; IsTrial is also true for a Full
        // licence while the machine-mismatch flag is set.
        if (!_isSessionActive || !IsTrial)
            return;

        // SessionTimeRemaining clamps at zero, so the last branch is reached once elapsed time
        // equals or passes the session length.
        var remaining = SessionTimeRemaining;
        if (remaining.HasValue)
        {
            // Попередження за 2 хвилини до закінчення
            if (remaining.Value.TotalMinutes <= 2 && remaining.Value.TotalMinutes > 1)
            {
                // Raised on every tick inside the window, so subscribers get it about once a
                // second. Example: with TrialMinutes 10 and 8 min 30 s elapsed, 1.5 minutes remain
                // and the message says "1 minutes" because it uses the whole-minute component.
                TrialWarning?.Invoke(this, new TrialWarningEventArgs
                {
                    TimeRemaining = remaining.Value,
                    Message = $"Trial session expires in {remaining.Value.Minutes} minutes"
                });
            }
            // Попередження за 1 хвилину до закінчення
            else if (remaining.Value.TotalMinutes <= 1 && remaining.Value.TotalSeconds > 0)
            {
                // TotalSeconds > 0 keeps exactly zero out of this branch so the expiry branch can
                // run; for example, 0:45 left gives "45 seconds".
                TrialWarning?.Invoke(this, new TrialWarningEventArgs
                {
                    TimeRemaining = remaining.Value,
                    Message = $"Trial session expires in {remaining.Value.Seconds} seconds"
                });
            }
            // Trial сесія закінчилась
            else if (remaining.Value <= TimeSpan.Zero)
            {
                // Stopping the timer and clearing the flag before raising the event means
                // TrialExpired fires once per session.
                _sessionTimer.Stop();
                _isSessionActive = false;

                TrialExpired?.Invoke(this, new TrialExpiredEventArgs
                {
                    Message = "Trial session has expired. Please restart the application or activate the full version."
                });
            }
        }
    }

    /// <summary>
    /// Отримує поточну інформацію про ліцензію
    /// </summary>
    /// <returns>Інформація про ліцензію</returns>
    public LicenseSettings GetLicense()
    {
        // The live object is returned, so changes a caller makes are seen by this service and are
        // written out by the next SaveLicense.
        return _license;
    }

    /// <summary>
    /// Перевіряє чи ліцензія дійсна для використання
    /// </summary>
    /// <returns>true якщо ліцензія дійсна</returns>
    public bool ValidateLicense()
    {
        if (_license == null)
            return false;

        // Якщо активована та тип Full - ліцензія дійсна назавжди
        if (IsActivated && _license.Type == LicenseType.Full)
            return true;

        // Перевіряємо чи не закінчився trial
        if (IsExpired)
            return false;

        return true;
    }

    /// <summary>
    /// Активує повну версію
    /// </summary>
    /// <param name="code">Активаційний код</param>
    /// <returns>Результат активації</returns>
    public ActivationResult Activate(string code) => Activate(code, LicenseType.Full);

    /// <summary>
    /// Активує підписку тим самим кодом, прив'язаним до Machine ID
    /// </summary>
    public ActivationResult ActivateSubscription(string code) => Activate(code, LicenseType.Subscription);

    /// <summary>
    /// Перевіряє код для поточного Machine ID і зберігає ліцензію заданого типу
    /// </summary>
    private ActivationResult Activate(string code, LicenseType type)
    {
        // Null, empty and whitespace-only input is rejected before normalisation.
        if (string.IsNullOrWhiteSpace(code))
            return ActivationResult.Failed("Activation code cannot be empty", "EMPTY_CODE");

        // Нормалізуємо код (видаляємо пробіли, приводимо до верхнього регістру)
        code = code.Trim().ToUpperInvariant();

        // Валідуємо код з прив'язкою до Machine ID
        if (ValidateActivationCode(code))
        {
            // The code was checked against the current machine ID, and that same ID is stored
            // below, so the re-check in the next LoadLicense passes and the mismatch flag stays
            // clear.
            _license.IsActivated = true;
            _license.Type = type;
            _license.ActivationCode = code;
            _license.ActivationDate = DateTime.Now;
            _license.MachineId = _hardwareIdService.GetMachineId();
            _license.ExpirationDate = null; // Повна версія не має терміну дії
            _machineMismatch = false; // Скидаємо флаг конфлікту після успішної активації
            SaveLicense();

            // Зупиняємо таймер trial сесії, оскільки це повна ліцензія
            _sessionTimer?.Stop();
            // Clearing the flag makes any tick still queued return early.
            _isSessionActive = false;

            return ActivationResult.Successful("License activated successfully");
        }

        return ActivationResult.Failed("Invalid activation code", "INVALID_CODE");
    }

    /// <summary>
    /// Записує запис ліцензії у файл JSON
    /// </summary>
    public void ExportBackup(string filePath)
        => File.WriteAllText(filePath, JsonConvert.SerializeObject(_license, Formatting.Indented));

    /// <summary>
    /// Читає резервну копію і знову активує ліцензію її кодом; код іншої машини не пройде перевірку
    /// </summary>
    public ActivationResult ImportBackup(string filePath)
    {
        LicenseSettings? backup;
        try
        {
            backup = JsonConvert.DeserializeObject<LicenseSettings>(File.ReadAllText(filePath));
        }
        catch (Exception)
        {
            return ActivationResult.Failed("License backup could not be read", "INVALID_BACKUP");
        }

        if (backup == null || string.IsNullOrWhiteSpace(backup.ActivationCode))
            return ActivationResult.Failed("License backup holds no activation code", "EMPTY_CODE");

        return backup.Type == LicenseType.Subscription
            ? ActivateSubscription(backup.ActivationCode)
            : Activate(backup.ActivationCode);
    }

    /// <summary>
    /// Деактивує повну версію (повертає на trial)
    /// </summary>
    public void Deactivate()
    {
        // Only the activation fields are cleared; MachineId, ExpirationDate and the mismatch flag
        // keep their values, and no session is started, so timing resumes only after
        // StartTrialSession.
        _license.IsActivated = false;
        // Відновлюємо тип trial, але FirstLaunchDate залишається незмінним
        _license.Type = LicenseType.Trial;
        _license.ActivationCode = null;
        _license.ActivationDate = null;
        SaveLicense();
    }

    /// <summary>
    /// Початок trial сесії (10 хвилин)
    /// </summary>
    public void StartTrialSession()
    {
        // IsActivated is false while the machine-mismatch flag is set, so a session still starts
        // for a stored Full licence on a mismatched machine; calling again restarts the session
        // from now.
        if (!IsTrial || IsActivated)
            return;

        _sessionStartTime = DateTime.Now;
        _isSessionActive = true;
        _sessionTimer.Start();
    }

    /// <summary>
    /// Зупинка trial сесії
    /// </summary>
    public void StopTrialSession()
    {
        // Clearing the start time makes SessionTimeRemaining return null until the next
        // StartTrialSession.
        _sessionTimer?.Stop();
        _isSessionActive = false;
        _sessionStartTime = null;
    }

    /// <summary>
    /// Валідує активаційний код з прив'язкою до Machine ID
    /// </summary>
    /// <param name="code">Код для валідації</param>
    /// <returns>true якщо код правильний</returns>
    private bool ValidateActivationCode(string code)
    {
        // Uses the live machine ID, not the stored one, so a code activates only the machine it
        // was made for.
        string currentMachineId = _hardwareIdService.GetMachineId();

        // Генеруємо очікуваний код на основі поточного Machine ID
        string expectedCode = GenerateLicenseCode(currentMachineId);

        // Plain equality is enough because Activate has already trimmed and upper-cased the input.
        return code == expectedCode;
    }

    /// <summary>
    /// Генерує активаційний код для заданого Machine ID
    /// </summary>
    /// <param name="machineId">Machine ID для якого генерується код</param>
    /// <returns>Активаційний код у форматі "EC-XXXX-XXXX-XXXX-XXXX"</returns>
    private string GenerateLicenseCode(string machineId)
    {
        // Комбінуємо Machine ID з секретним ключем
        string data = machineId + "-" + LICENSE_SECRET;

        // Генеруємо SHA256 hash
        using (var sha256 = SHA256.Create())
        {
            // The hash input is the machine ID and LICENSE_SECRET joined by a hyphen and encoded
            // as UTF-8.
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));

            // Форматуємо у читабельний код: EC-XXXX-XXXX-XXXX-XXXX (перші 8 байт hash'у)
            StringBuilder sb = new StringBuilder("EC-");
            // Each of the four groups takes two neighbouring bytes (0-1, 2-3, 4-5, 6-7) as
            // upper-case hex, giving a shape like "EC-1A2B-3C4D-5E6F-7081"; the rest of the
            // 32-byte hash is not used.
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) sb.Append("-");
                sb.Append(hash[i * 2].ToString("X2"));
                sb.Append(hash[i * 2 + 1].ToString("X2"));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Чи активований trial (обмеження)
    /// </summary>
    public bool IsTrial => _license?.Type == LicenseType.Trial || _machineMismatch;

    /// <summary>
    /// Поточний тип ліцензії: Trial, поки діють обмеження, інакше збережений тип
    /// </summary>
    public LicenseType CurrentLicenseType => IsTrial ? LicenseType.Trial : _license.Type;

    /// <summary>
    /// Дата закінчення для показу: немає для активованої повної версії, інакше збережена дата,
    /// інакше для trial FirstLaunchDate + TrialDays
    /// </summary>
    public DateTime? ExpirationDate
    {
        get
        {
            if (IsActivated && _license.Type == LicenseType.Full)
                return null;

            return _license.ExpirationDate ?? (IsTrial ? _license.FirstLaunchDate?.AddDays(_license.TrialDays) : null);
        }
    }

    /// <summary>
    /// Залишок часу: поточної trial сесії, інакше trial періоду, інакше нуль
    /// </summary>
    public TimeSpan TimeRemaining => SessionTimeRemaining ?? TrialTimeRemaining ?? TimeSpan.Zero;

    /// <summary>
    /// Чи активована повна версія
    /// </summary>
    public bool IsActivated => (_license?.IsActivated ?? false) && !_machineMismatch;

    /// <summary>
    /// Чи закінчився термін дії ліцензії/trial періоду
    /// </summary>
    public bool IsExpired
    {
        get
        {
            if (_license == null)
                return true;

            // Якщо активована повна версія - не закінчується
            if (IsActivated && _license.Type == LicenseType.Full)
                return false;

            // Перевіряємо чи встановлено термін дії
            if (_license.ExpirationDate.HasValue)
            {
                // An explicit ExpirationDate applies to every licence that is not an activated
                // Full one, including a trial that is still within its trial days.
                if (DateTime.Now > _license.ExpirationDate.Value)
                    return true;
            }

            // Перевіряємо trial період
            if (IsTrial)
            {
                if (_license.FirstLaunchDate.HasValue)
                {
                    // Example: if TrialDays is 14, the trial ends exactly 14 days after
                    // FirstLaunchDate, down to the time of day. Without a FirstLaunchDate the
                    // trial never expires by days.
                    var trialEndDate = _license.FirstLaunchDate.Value.AddDays(_license.TrialDays);
                    if (DateTime.Now > trialEndDate)
                        return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Скільки часу залишилось до закінчення trial
    /// </summary>
    public TimeSpan? TrialTimeRemaining
    {
        get
        {
            // Null means the licence is not a trial, which callers can tell apart from a trial
            // with no time left (zero).
            if (_license == null || !IsTrial)
                return null;

            if (_license.FirstLaunchDate.HasValue)
            {
                var trialEndDate = _license.FirstLaunchDate.Value.AddDays(_license.TrialDays);
                var remaining = trialEndDate - DateTime.Now;
                // Counts only the trial-day limit; ExpirationDate is not considered here.
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }

            // Without a first-launch date, the whole trial period is reported as remaining.
            return TimeSpan.FromDays(_license.TrialDays);
        }
    }

    /// <summary>
    /// Скільки часу залишилось в поточній trial сесії (10 хвилин)
    /// </summary>
    public TimeSpan? SessionTimeRemaining
    {
        get
        {
            if (!_isSessionActive || !_sessionStartTime.HasValue)
                return null;

            // Ten minutes is used only when there is no licence object; otherwise TrialMinutes
            // decides. Example: TrialMinutes 10 with 10 min 5 s elapsed gives minus 5 s, which is
            // clamped to zero.
            var sessionDuration = TimeSpan.FromMinutes(_license?.TrialMinutes ?? 10);
            var elapsed = DateTime.Now - _sessionStartTime.Value;
            var remaining = sessionDuration - elapsed;

            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }
}
