namespace MELVILIA.AIS.App
{
    /// <summary>
    /// Позволяет узнать, можно ли покинуть текущую вкладку
    /// </summary>
    public interface IModeLeaveController
    {
        /// <summary>
        /// Returns false with the deny reason in denyReason when leaving the current tab is not
        /// allowed.
        /// </summary>
        bool CanSwitchToAnotherMode(out string denyReason);
    }
}
