/*
 * Declares a single parameterless Update method for internal implementers.
 */
namespace MELVILIA.AIS.App
{
    internal interface IUpdate
    {
        void Update();
    }
}
