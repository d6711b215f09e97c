/*
 * Opens a SentPacketInfoWindow built from the given sent-packet id by calling its Show method.
 */
namespace MELVILIA.AIS.App
{
    using MELVILIA.AIS.App.Views.AppWindows;

    public static class PacketLogic
    {
        public static void ViewPacketInfo(int id)
        {
            var info = new SentPacketInfoWindow(id);
            info.Show();
        }
    }
}
