/*
 * Declares one method for halting a tab's running operations.
 */
namespace MELVILIA.AIS.App
{
    public interface IStopTabOperations
    {
        void StopOperations();
    }
}
