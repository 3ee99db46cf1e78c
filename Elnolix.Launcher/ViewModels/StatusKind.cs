/*
 * Kinds of the main status line, and states of the game server indicator.
 */
namespace Elnolix.Launcher.ViewModels
{
    public enum StatusKind { Busy, Ok, Warning, Error }

    public enum ServerState { Checking, Online, Maintenance, Offline, Unknown }
}
