using System;
using System.Threading.Tasks;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Interface for integration service
    /// </summary>
    public partial interface IIntegrationService
    {
        /// <summary>
        /// Current session ID
        /// </summary>
        string SessionId { get; }

        /// <summary>
        /// Whether integration is enabled
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Start integration session
        /// </summary>
        void StartSession();

        /// <summary>
        /// End integration session
        /// </summary>
        void EndSession();

        /// <summary>
        /// Send event asynchronously
        /// </summary>
        Task SendEventAsync(IntegrationEvent evt);

        /// <summary>
        /// Send Prompter started event
        /// </summary>
        Task SendPrompterStartedAsync(PrompterState prompter, BlockInfo block, ProjectInfo project = null);

        /// <summary>
        /// Send Prompter paused event
        /// </summary>
        Task SendPrompterPausedAsync(PrompterState prompter, BlockInfo block);

        /// <summary>
        /// Send Prompter stopped event
        /// </summary>
        Task SendPrompterStoppedAsync(PrompterState prompter);

        /// <summary>
        /// Send Prompter block changed event
        /// </summary>
        Task SendPrompterBlockChangedAsync(PrompterState prompter, BlockInfo block);

        /// <summary>
        /// Send Prompter completed event
        /// </summary>
        Task SendPrompterCompletedAsync(PrompterState prompter, int totalDurationSec);

        /// <summary>
        /// Send Prompter speed changed event
        /// </summary>
        Task SendPrompterSpeedChangedAsync(PrompterState prompter, int oldSpeed, int newSpeed);

        /// <summary>
        /// Send Prompter text loaded event
        /// </summary>
        Task SendPrompterTextLoadedAsync(ProjectInfo project, int totalBlocks, int totalWords);

        /// <summary>
        /// Send Timer started event
        /// </summary>
        Task SendTimerStartedAsync(TimerState timer);

        /// <summary>
        /// Send Timer stopped event
        /// </summary>
        Task SendTimerStoppedAsync(TimerState timer);

        /// <summary>
        /// Send Timer warning event
        /// </summary>
        Task SendTimerWarningAsync(TimerState timer, string warningLevel);

        /// <summary>
        /// Send Timer completed event
        /// </summary>
        Task SendTimerCompletedAsync(TimerState timer);

        /// <summary>
        /// Send On-Air changed event
        /// </summary>
        Task SendOutputOnAirChangedAsync(OutputState output);

        /// <summary>
        /// Send Phone changed event
        /// </summary>
        Task SendOutputPhoneChangedAsync(OutputState output);

        /// <summary>
        /// Send message sent event
        /// </summary>
        Task SendOutputMessageSentAsync(MessageInfo message, OutputState output);

        /// <summary>
        /// Event sent successfully
        /// </summary>
        event EventHandler<IntegrationEventSentArgs> EventSent;

        /// <summary>
        /// Event send failed
        /// </summary>
        event EventHandler<IntegrationEventFailedArgs> EventFailed;
    }
}
