using System;
using System.Collections.Generic;
using System.Threading;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Models;
using Lantanix.Prompter.Core.Services.Implementations;
using Xunit;

namespace Lantanix.Prompter.Tests.Core;

/// <summary>
/// TimerService ticks on a System.Threading timer every 100 ms; running cases wait for it, bounded.
/// </summary>
public class TimerServiceTests
{
    private static TimerSettings Countdown(double seconds)
        => new() { Mode = TimerMode.CountDown, CountdownDuration = TimeSpan.FromSeconds(seconds), WarningThresholdMinutes = 2, CriticalThresholdMinutes = 1 };

    private static void WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void Countdown_StartsAtItsDurationAndCountsDown()
    {
        using var timer = new TimerService();
        var ticks = new List<TimeSpan>();
        timer.Tick += (_, v) => { lock (ticks) ticks.Add(v); };
        bool started = false;
        timer.Started += (_, _) => started = true;

        timer.Start(Countdown(300));

        lock (ticks) Assert.Equal(TimeSpan.FromMinutes(5), ticks[0]);
        Assert.True(started && timer.IsRunning);
        WaitUntil(() => timer.CurrentValue < TimeSpan.FromMinutes(5));
        Assert.Equal(TimerColorState.Normal, timer.ColorState);
    }

    [Fact]
    public void Start_WhileRunning_CountsDownFromTheNewDuration()
    {
        using var timer = new TimerService();
        timer.Start(Countdown(300));

        timer.Start(Countdown(60));

        Assert.InRange(timer.CurrentValue, TimeSpan.FromSeconds(55), TimeSpan.FromMinutes(1));
    }

    [Theory]
    [InlineData(121, TimerColorState.Normal)]
    [InlineData(119, TimerColorState.Warning)]
    [InlineData(59, TimerColorState.Critical)]
    [InlineData(0, TimerColorState.Overtime)]
    public void Countdown_ColorStateFollowsThresholds(int seconds, TimerColorState expected)
    {
        using var timer = new TimerService();
        var changes = new List<TimerColorState>();
        timer.ColorChanged += (_, s) => changes.Add(s);

        timer.UpdateSettings(Countdown(seconds));

        Assert.Equal(expected, timer.ColorState);
        Assert.Equal(expected == TimerColorState.Normal ? 0 : 1, changes.Count);
    }

    [Fact]
    public void CountUp_RisesFromZeroAndStaysNormal()
    {
        using var timer = new TimerService();
        timer.UpdateSettings(new TimerSettings { Mode = TimerMode.CountUp });
        Assert.Equal(TimeSpan.Zero, timer.CurrentValue);

        timer.Start(new TimerSettings { Mode = TimerMode.CountUp });

        WaitUntil(() => timer.CurrentValue > TimeSpan.FromMilliseconds(150));
        Assert.Equal(TimerColorState.Normal, timer.ColorState);
    }

    [Fact]
    public void PauseFreezesTheValue_ResumeGoesOn()
    {
        using var timer = new TimerService();
        timer.Start(new TimerSettings { Mode = TimerMode.CountUp });
        WaitUntil(() => timer.CurrentValue > TimeSpan.Zero);

        timer.Pause();
        Thread.Sleep(150);
        var frozen = timer.CurrentValue;
        Thread.Sleep(250);
        Assert.True(timer.IsPaused);
        Assert.Equal(frozen, timer.CurrentValue);

        timer.Resume();
        Assert.False(timer.IsPaused);
        WaitUntil(() => timer.CurrentValue > frozen);
    }

    [Fact]
    public void Stop_RaisesStoppedOnceAndEndsTicking()
    {
        using var timer = new TimerService();
        int stopped = 0;
        timer.Stopped += (_, _) => stopped++;
        timer.Start(Countdown(300));

        timer.Stop();
        timer.Stop();
        Thread.Sleep(150);
        var value = timer.CurrentValue;
        Thread.Sleep(200);

        Assert.Equal(1, stopped);
        Assert.False(timer.IsRunning);
        Assert.Equal(value, timer.CurrentValue);
    }

    [Fact]
    public void Reset_ThenTheSameColorStateIsShownAgain()
    {
        using var timer = new TimerService();
        timer.UpdateSettings(Countdown(30));

        timer.Reset();
        Assert.Equal((TimeSpan.Zero, TimerColorState.Normal), (timer.CurrentValue, timer.ColorState));
        timer.UpdateSettings(Countdown(30));

        Assert.Equal(TimerColorState.Critical, timer.ColorState);
    }
}
