namespace SolteTia
{
    /// <summary>
    /// Tab that may refuse being left and give the reason.
    /// </summary>
    public interface ITabLogic
    {
        /// <summary> Позволяет проверить, можно ли покинуть вкладку </summary>
        bool CanLeaveTab(out string reason);
    }
}
