/*
 * Opens a non-blocking window with details of the sent packet whose id is given.
 */
namespace SolteTia
{
    public static class PacketLogic
    {
        public static void ViewPacketInfo(int id)
        {
            var window = new SentPacketInfoWindow(id);
            window.Show();
        }
    }
}
