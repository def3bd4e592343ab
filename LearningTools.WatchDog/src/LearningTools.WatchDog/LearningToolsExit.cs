namespace LearningTools.Watchdog
{
    /// <summary>
    /// exit codes the add-in leaves in the registry for the watchdog
    /// </summary>
    public static class LearningToolsExit
    {
        /// <summary>
        /// Each name aliases a value from Constants, so the two always agree.
        /// </summary>
        public const int OsDied = Constants.FailedExitCode;

        public const int RestartOnenote = Constants.RecoveredByWatchdogExitCode;

        public const int DisableWatchdog = Constants.DoNotRunWatchdog;
    }
}
