/*
 * Backs the activation dialog. It shows the machine ID and a trial status line, passes an entered
 * code to ILicenseService, and tells the view when to close through two events. The constructor
 * fills Title, MachineId and TrialInfo only once, so trial changes made later are not shown by
 * this instance. The [RelayCommand] methods become ActivateCommand, CopyMachineIdCommand,
 * ContinueTrialCommand and ExitCommand. The [ObservableProperty] fields become change-notifying
 * properties such as ActivationCode and HasError for the view to bind. Every visible string comes
 * from ILocalizationService, with an English fallback when it returns null.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.UI.Services;

namespace Lantanix.Prompter.UI.ViewModels;

/// <summary>
/// ViewModel for the activation dialog
/// </summary>
public partial class ActivationViewModel : ViewModelBase
{
    /// <summary>
    /// All three are required; the constructor throws ArgumentNullException when one is missing.
    /// </summary>
    private readonly ILicenseService _licenseService;
    private readonly IHardwareIdService _hardwareIdService;
    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// Passed to the license service as typed, without trimming, but rejected beforehand when empty
    /// or whitespace.
    /// </summary>
    [ObservableProperty]
    private string _activationCode;

    [ObservableProperty]
    private string _machineId;

    /// <summary>
    /// Set together with HasError; Activate clears both first so an earlier failure does not
    /// linger.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isActivated;

    [ObservableProperty]
    private string _trialInfo;

    /// <summary>
    /// ActivationSuccessful fires only after a successful activation; CloseRequested fires only
    /// when the trial has not expired and the user continues.
    /// </summary>
    public event EventHandler? ActivationSuccessful;
    public event EventHandler? CloseRequested;

    public ActivationViewModel(
        ILicenseService licenseService,
        IHardwareIdService hardwareIdService,
        ILocalizationService localizationService)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _hardwareIdService = hardwareIdService ?? throw new ArgumentNullException(nameof(hardwareIdService));
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));

        Title = _localizationService.GetString("Activation.Title") ?? "Activation";

        MachineId = _hardwareIdService.GetMachineId();
        UpdateTrialInfo();
    }

    private void UpdateTrialInfo()
    {
        // The license is used only for TrialDays, shown when no remaining time is known.
        var license = _licenseService.GetLicense();
        var remaining = _licenseService.TrialTimeRemaining;

        if (remaining.HasValue)
        {
            // Whole days from one day up, then whole hours; under one hour counts as expired. So
            // 1.9 days shows 1 day, and 45 minutes shows the expired text.
            if (remaining.Value.TotalDays >= 1)
            {
                TrialInfo = string.Format(_localizationService.GetString("Activation.TrialDaysRemaining") ?? "Trial: {0} days remaining", (int)remaining.Value.TotalDays);
            }
            else if (remaining.Value.TotalHours >= 1)
            {
                TrialInfo = string.Format(_localizationService.GetString("Activation.TrialHoursRemaining") ?? "Trial: {0} hours remaining", (int)remaining.Value.TotalHours);
            }
            else
            {
                TrialInfo = _localizationService.GetString("Activation.TrialExpired") ?? "Trial period expired";
            }
        }
        else
        {
            TrialInfo = string.Format(_localizationService.GetString("Activation.TrialDays") ?? "Trial period: {0} days", license.TrialDays);
        }
    }

    [RelayCommand]
    private void Activate()
    {
        HasError = false;
        ErrorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(ActivationCode))
        {
            HasError = true;
            ErrorMessage = _localizationService.GetString("Activation.EnterCode") ?? "Please enter activation code";
            MessageBox.Show(ErrorMessage, _localizationService.GetString("Activation.Error") ?? "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The service decides validity. On failure the localized text is preferred, and
        // result.Message appears only when no translation is returned.
        var result = _licenseService.Activate(ActivationCode);
        if (result.Success)
        {
            IsActivated = true;
            MessageBox.Show(_localizationService.GetString("Activation.Success") ?? "Activation successful! Thank you for your purchase.", _localizationService.GetString("Activation.SuccessTitle") ?? "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            // MessageBox.Show is modal, so this event fires after the user closes the success box.
            ActivationSuccessful?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            HasError = true;
            ErrorMessage = _localizationService.GetString("Activation.InvalidCode") ?? result.Message;
            MessageBox.Show(ErrorMessage, _localizationService.GetString("Activation.Error") ?? "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void CopyMachineId()
    {
        try
        {
            // Clipboard.SetText throws when MachineId is null or the clipboard is held by another
            // process; then only a warning is logged and no confirmation is shown.
            Clipboard.SetText(MachineId);
            MessageBox.Show(_localizationService.GetString("Activation.Copied") ?? "Machine ID copied to clipboard", _localizationService.GetString("App.Title") ?? "Lantanix Prompter", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Activation", "The machine ID could not be copied", ex);
        }
    }

    [RelayCommand]
    private void ContinueTrial()
    {
        // An expired trial keeps the dialog open and reports the error inline, without a message
        // box.
        if (!_licenseService.IsExpired)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            HasError = true;
            ErrorMessage = _localizationService.GetString("Activation.TrialExpired") ?? "Trial period has expired";
        }
    }

    [RelayCommand]
    private void Exit()
    {
        // Ends the whole application, not just the dialog.
        Application.Current.Shutdown();
    }
}
