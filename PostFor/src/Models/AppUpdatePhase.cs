/*
 * Names the states an application update can report, including cancelled and error outcomes.
 */
namespace PostFor.Models;

public enum AppUpdatePhase
{
    Disabled,
    Ready,
    Checking,
    Available,
    Downloading,
    Downloaded,
    Applying,
    Current,
    Cancelled,
    Error
}
