/*
 * Wraps a connected smart-card handle and its negotiated protocol so commands can be sent with
 * SCardTransmit. Commands arrive as a hex string, raw bytes or an ApduCommand. The string form is
 * parsed into bytes and forwarded to the byte overload, and every overload copies the reply into
 * an exact-length array for ApduResponse. Transmit return codes go to SCardErrorProcessor.Process
 * tagged with the calling method's name.
 */
using System;
using System.Globalization;
using System.Linq;

namespace EdCryptoW
{
    /// <summary>
    /// небольшой враппер для "класса"
    /// </summary>
    public sealed class SCard
    {
        public readonly string ReaderName;
        public readonly IntPtr Handle;
        /// <summary>
        /// Kept as the enum so PspHelper.GetByProt can choose the protocol header on each transmit;
        /// the enum cast does not check that the raw value is defined.
        /// </summary>
        internal readonly DwPreferredProtocols ActiveProtocol;
        internal SCard
            (
                string readerName,
                IntPtr cardHandle,
                uint activeProtocol
            )
        {
            ReaderName = readerName;
            Handle = cardHandle;

            ActiveProtocol = (DwPreferredProtocols)activeProtocol;
        }

        /// <summary>
        /// Example: "00  A4 04" collapses to "00 A4 04" and becomes the bytes 0x00, 0xA4, 0x04.
        /// </summary>
        public ApduResponse Send(string dataToSend)
        {
            while (dataToSend.Contains("  ")) dataToSend = dataToSend.Replace("  ", " ");
            // Runs of spaces are already collapsed, so inner gaps give no empty tokens; a leading
            // or trailing space still gives an empty token, which fails the length check below.
            var tokens = dataToSend.Split(' ');

            var apduArray = new byte[tokens.Length];
            for (var i = 0; i < apduArray.Length; i++)
            {
                var token = tokens[i].Trim();
                if (token.Length != 2) throw new ArgumentException("Length of " + token + " must be 2");
                // Tokens are read as hex, so "A4" becomes 164; a two-character token that is not
                // hex leaves its byte at 0.
                if (int.TryParse(token, NumberStyles.HexNumber, null, out var value))
                    apduArray[i] = (byte)value;
            }

            return this.Send(apduArray);
        }

        /// <summary>
        /// The reply buffer holds 258 bytes. SCardTransmit takes the buffer size in and writes back
        /// the received length, and the copy is trimmed to that length.
        /// </summary>
        public ApduResponse Send(params byte[] data)
        {
            // 256 data bytes of a short APDU reply plus the two status bytes
            var encapsulatedResponse = new byte[258];
            var encapsulatedResponseLength = encapsulatedResponse.Length;

            // Chosen from the negotiated protocol and passed in the send-header position, with
            // IntPtr.Zero for the receive header.
            var pioRecv = PspHelper.GetByProt(ActiveProtocol);
            SCardErrorProcessor.Process(
                Winscard_dll.SCardTransmit(
                                                this.Handle,
                                                pioRecv,
                                                data,
                                                data.Length,
                                                IntPtr.Zero,
                                                encapsulatedResponse,
                                                ref encapsulatedResponseLength), nameof(Send));

            var output = new byte[encapsulatedResponseLength];
            Array.Copy(encapsulatedResponse, output, encapsulatedResponseLength);

            return new ApduResponse(output);
        }

        /// <summary>
        /// Works like the byte overload.
        /// </summary>
        public ApduResponse Send(ApduCommand apdu)
        {
            byte[] response = new byte[258];
            var responseLength = response.Length;
            var activeProtocol = PspHelper.GetByProt(ActiveProtocol);
            // Sends only the bytes of apdu.Command, with the same 258-byte reply buffer and
            // trimming as the byte overload.
            SCardErrorProcessor.Process(Winscard_dll.SCardTransmit(Handle, activeProtocol, apdu.Command, apdu.Command.Length, IntPtr.Zero, response, ref responseLength), nameof(Send));
            byte[] output = new byte[responseLength]; Buffer.BlockCopy(response, 0, output, 0, responseLength);
            return new ApduResponse(output);
        }

        /// <summary>
        /// Same transmit path as Send(byte[]); errors are reported under the name Sendd instead.
        /// </summary>
        public ApduResponse Sendd(params byte[] data)
        {
            byte[] response = new byte[258];
            int responseLength = response.Length;
            var activeProtocol = PspHelper.GetByProt(ActiveProtocol);
            SCardErrorProcessor.Process(Winscard_dll.SCardTransmit(this.Handle, activeProtocol, data, data.Length, IntPtr.Zero, response, ref responseLength), nameof(Sendd));
            byte[] output = new byte[responseLength]; Buffer.BlockCopy(response, 0, output, 0, responseLength);
            return new ApduResponse(output);
        }

        /// <summary>
        /// Sends six fixed commands in order through the string overload and discards every
        /// response, so nothing read from the card reaches the caller.
        /// </summary>
        public void ReadCertificates()
        {
            this.Send("00 A4 00 04 00");
            this.Send("80 01 01 00 04 09 02 00 00 CD");
            this.Send("00 A4 00 00");
            this.Send("00 A4 01 0C 02 3F 00");
            this.Send("00 A4 02 0C 02 3F 00");
            this.Send("00 B0 00 00 00");
        }
    }
}
