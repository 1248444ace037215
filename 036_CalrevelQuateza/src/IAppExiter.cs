namespace Calrevel.Quateza
{
    public interface IAppExiter
    {
        /// <summary>
        /// Exits every application, unlike RestartThisApplication, which restarts only this one.
        /// </summary>
        void CompletleyExitAllApplications();

        /// <summary>
        /// Explicit restart
        /// </summary>
        void RestartThisApplication();

        /// <summary>
        /// Explicit restart
        /// </summary>
        void RestartComputer();

        /// <summary>
        /// Explicit shutdown
        /// </summary>
        void PowerDownComputer();
    }
}
