namespace Calrevel
{
    /// <summary>
    /// The exit code the server hands to the updater that started it. The server names the codes
    /// it exits with (upper case); the updater names what it does on each (Pascal case): both
    /// names of one code share its number. A number with no member still casts to this type.
    /// </summary>
    public enum ExitCodes
    {
        COMPLETE_EXIT = 0,
        ExitApplication = COMPLETE_EXIT,

        APP_RESTART = 1,
        RestartApplication = APP_RESTART,

        COMPUTER_RESTART = 2,

        COMPUTER_POWER_DOWN = 3,
        ShutdownApplication = COMPUTER_POWER_DOWN,

        AnotherInstanceRunning = 4,

        UngracefulExit = 5
    }
}
