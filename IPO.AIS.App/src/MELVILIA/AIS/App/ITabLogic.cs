namespace MELVILIA.AIS.App
{
    /// <summary>
    /// Предоставляем логику взаимодействия с вкладками
    /// </summary>
    public interface ITabLogic
    {
        /// <summary>
        /// Returns false with the reason when the tab cannot be left.
        /// </summary>
        bool CanLeaveTab(out string reason);
    }
}
