/*
 * Runs TimerViewModel over the Core TimerService and a settings service in a temporary data
 * folder. Setting Mode and CountdownDuration shows the countdown's start value at once and saves
 * the mode. The toggle command cycles through running, paused and running. Stop halts both the
 * view model and the service beneath it.
 */
using System;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Services.Implementations;
using Lantanix.Prompter.UI.Services;
using Lantanix.Prompter.UI.ViewModels;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

/// <summary>
/// TimerViewModel over the shared Core TimerService and the program's settings service.
/// </summary>
[Collection(AppDataCollection.Name)]
public class TimerViewModelTests
{
    [Fact]
    public void ToggleStartPause_StartsPausesResumes_AndStopEnds()
    {
        using var data = new AppDataFolder();
        var settings = new JsonSettingsService();
        using var service = new TimerService();
        var vm = new TimerViewModel(service, settings)
        {
            Mode = TimerMode.CountDown,
            CountdownDuration = TimeSpan.FromMinutes(10)
        };

        // Before any start, a countdown shows its full duration.
        Assert.Equal("00:10:00", vm.TimerValue);
        Assert.Equal(TimerMode.CountDown, new JsonSettingsService().Load().Timer.Mode);

        vm.ToggleStartPauseCommand.Execute(null);
        Assert.True(vm.IsRunning);
        Assert.False(vm.IsPaused);

        vm.ToggleStartPauseCommand.Execute(null);
        Assert.True(vm.IsPaused);

        vm.ToggleStartPauseCommand.Execute(null);
        Assert.True(vm.IsRunning);
        Assert.False(vm.IsPaused);

        vm.StopCommand.Execute(null);
        Assert.False(vm.IsRunning);
        Assert.False(service.IsRunning);
    }
}
