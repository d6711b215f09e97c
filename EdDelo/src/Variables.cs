/*
 * Static slots for connection settings; the user name and password are held as SecureString
 * values.
 */
using System.Security;

namespace EdDelo
{
    internal static class Variables
    {
        public static int q_dbKind { get; set; }
        public static string q_serv { get; set; }
        public static string q_base { get; set; }
        public static SecureString q_user { get; set; }
        public static SecureString q_pass { get; set; }
    }
}
