/*
 * Wraps the PC/SC winscard API for listing smart-card readers and checking whether a card is
 * present. EdSmartTerminal opens a user-scope resource manager context in its constructor and
 * keeps it in _context for every later call; ReleaseContext or Dispose closes it. Nonzero PC/SC
 * results go through SCardErrorProcessor, which turns them into InvalidOperationException, except
 * where a method maps a specific code to an empty or false result. PspHelper builds the protocol
 * header blocks that SCardTransmit takes as send and receive PCI.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace EdCryptoW
{
    /// <summary>winscard.dll: доступ к считывателям смарт-карт (PC/SC)</summary>
    internal static class Winscard_dll
    {
        public const uint SCARD_SCOPE_USER = 0;
        public const uint SCARD_SHARE_SHARED = 2;
        public const uint SCARD_LEAVE_CARD = 0;

        [DllImport("winscard.dll")]
        public static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        public static extern int SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        public static extern int SCardListReaders(IntPtr hContext, string mszGroups, char[] mszReaders, ref int pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
        public static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);

        [DllImport("winscard.dll")]
        public static extern int SCardTransmit(IntPtr hCard, IntPtr pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);
    }

    /// <summary>
    /// Протоколы обмена со смарт-картой
    /// </summary>
    [Flags]
    internal enum DwPreferredProtocols : uint
    {
        SCARD_PROTOCOL_UNDEFINED = 0,
        SCARD_PROTOCOL_T0 = 1,
        SCARD_PROTOCOL_T1 = 2
    }

    /// <summary>
    /// Заголовки запросов (SCARD_IO_REQUEST) по протоколу
    /// </summary>
    internal static class PspHelper
    {
        /// <summary>
        /// Cache of one unmanaged header block per protocol value; the lock makes the first
        /// allocation for a protocol happen once even with concurrent callers.
        /// </summary>
        private static readonly Dictionary<DwPreferredProtocols, IntPtr> _requests = new Dictionary<DwPreferredProtocols, IntPtr>();

        public static IntPtr GetByProt(DwPreferredProtocols protocol)
        {
            lock (_requests)
            {
                if (!_requests.TryGetValue(protocol, out IntPtr request))
                {
                    // SCARD_IO_REQUEST { DWORD dwProtocol; DWORD cbPciLength; }
                    request = Marshal.AllocHGlobal(8);
                    Marshal.WriteInt32(request, 0, (int)protocol);
                    // cbPciLength is the size of the header itself: 8 bytes, two 4-byte DWORDs.
                    Marshal.WriteInt32(request, 4, 8);
                    _requests[protocol] = request;
                }
                return request;
            }
        }
    }

    /// <summary>
    /// Коды результата PC/SC: ненулевой - исключение
    /// </summary>
    internal static class SCardErrorProcessor
    {
        public static void Process(int resultCode, string caller)
        {
            // A negative code prints as its unsigned bits, e.g. 0x8010002E gives "caller: ошибка
            // смарт-карты 0x8010002E.".
            if (resultCode != 0)
                throw new InvalidOperationException($"{caller}: ошибка смарт-карты 0x{resultCode:X8}.");
        }
    }

    /// <summary>
    /// Ответ смарт-карты на команду APDU
    /// </summary>
    public sealed class ApduResponse
    {
        public ApduResponse(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }
    }

    /// <summary>
    /// Считыватели смарт-карт компьютера
    /// </summary>
    public sealed class EdSmartTerminal : IDisposable
    {
        private const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E);
        private IntPtr _context;

        public EdSmartTerminal()
        {
            SCardErrorProcessor.Process(Winscard_dll.SCardEstablishContext(Winscard_dll.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out _context), nameof(EdSmartTerminal));
        }

        /// <summary>Имена подключенных считывателей</summary>
        public List<string> ConnectedReaders
        {
            get
            {
                // Two-call pattern: the first call, with a null buffer, only reports the required
                // length in characters, and the second fills the buffer.
                int length = 0;
                int result = Winscard_dll.SCardListReaders(_context, null, null, ref length);
                // The first call reports no readers as an error code, so that case is mapped to an
                // empty list before the error check.
                if (result == SCARD_E_NO_READERS_AVAILABLE)
                    return new List<string>();
                SCardErrorProcessor.Process(result, nameof(ConnectedReaders));
                var buffer = new char[length];
                SCardErrorProcessor.Process(Winscard_dll.SCardListReaders(_context, null, buffer, ref length), nameof(ConnectedReaders));
                // The result is a multi-string of names separated by '\0' and ended by an extra
                // '\0', e.g. "R1\0R2\0\0" splits to "R1" and "R2".
                return new List<string>(new string(buffer, 0, length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>В считывателе есть карта (к ней можно подключиться)</summary>
        public bool IsCardInReader(string readerName)
        {
            // Presence is probed by a shared connection allowing T0 or T1; any failure, including
            // an absent card or an unknown reader name, yields false.
            int result = Winscard_dll.SCardConnect(_context, readerName, Winscard_dll.SCARD_SHARE_SHARED,
                (uint)(DwPreferredProtocols.SCARD_PROTOCOL_T0 | DwPreferredProtocols.SCARD_PROTOCOL_T1), out IntPtr card, out uint _);
            if (result != 0)
                return false;
            // LEAVE_CARD disconnects without resetting or ejecting the card.
            Winscard_dll.SCardDisconnect(card, Winscard_dll.SCARD_LEAVE_CARD);
            return true;
        }

        public void ReleaseContext()
        {
            if (_context != IntPtr.Zero)
                Winscard_dll.SCardReleaseContext(_context);
            // Zeroing the handle makes a later Dispose or second ReleaseContext skip the native
            // release.
            _context = IntPtr.Zero;
        }

        public void Dispose() => ReleaseContext();
    }
}
