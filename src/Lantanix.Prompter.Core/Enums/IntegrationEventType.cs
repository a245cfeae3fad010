namespace Lantanix.Prompter.Core.Enums
{
    /// <summary>
    /// Integration event types for webhook notifications.
    /// </summary>
    public enum IntegrationEventType
    {
        // Prompter events
        PrompterStarted = 0,
        PrompterPaused = 1,
        PrompterStopped = 2,
        PrompterBlockChanged = 3,
        PrompterCompleted = 4,
        PrompterSpeedChanged = 5,
        PrompterTextLoaded = 6,

        // Timer events
        TimerStarted = 7,
        TimerStopped = 8,
        TimerWarning = 9,
        TimerCompleted = 10,

        // Output events
        OutputOnAirChanged = 11,
        OutputPhoneChanged = 12,
        OutputMessageSent = 13,

        // Session events
        SessionStarted = 14,
        SessionEnded = 15
    }
}
