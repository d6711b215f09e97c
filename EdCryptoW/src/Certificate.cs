/*
 * Mutable certificate description; the second constructor sets only SerialNumber, other properties
 * stay default until assigned.
 */
namespace EdCryptoW
{
    public class Certificate
    {
        public Certificate ()
        {
        }

        public Certificate (string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public StdCertKind Kind { get; set; }
        public string SerialNumber { get; set; }
        public string HolderName { get; set; }
        public int LifeRange { get; set; }

        /// <summary>
        /// Stays null unless assigned explicitly.
        /// </summary>
        public string[] AcSerials { get; set; }
    }
}
