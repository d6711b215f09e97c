namespace EdCryptoW
{
    /// <summary>
    /// Прикладное сообщение посылаемое на карту
    /// </summary>
    public sealed class ApduCommand
    {
        /// <summary>
        /// Минимальное количество параметров apdu-команд
        /// </summary>
        private const int minParamsCnt = 4;

        /// <summary>
        /// Инициализация прикладного сообщения - apdu-команды
        /// </summary>
        /// <param name="cla">Класс apdu-команды</param>
        /// <param name="ins">Инструкция</param>
        /// <param name="p1">Первый параметр</param>
        /// <param name="p2">Второй параметр</param>
        /// <param name="data">Данные apdu-команды</param>
        /// <param name="le">Длина ответа</param>
        public ApduCommand(byte cla, byte ins, byte p1, byte p2, byte[] data, byte le)
        {
            CLA = cla;
            INS = ins;
            P1 = p1;
            P2 = p2;
            DATA = data;
            LE = le;
            Command = CreateCommand();
        }

        public ApduCommand(byte cla, byte ins, byte p1, byte p2, byte lc, byte[] data, byte le)
        {
            CLA = cla;
            INS = ins;
            P1 = p1;
            P2 = p2;
            LC = lc;
            DATA = data;
            LE = le;
            Command = CreateCommand2();
        }

        #region Свойства

        /// <summary>
        /// Класс apdu-команды
        /// </summary>
        public byte CLA { get; }

        /// <summary>
        /// Инструкция
        /// </summary>
        public byte INS { get; }

        /// <summary>
        /// Первый параметр
        /// </summary>
        public byte P1 { get; }

        /// <summary>
        /// Второй параметр
        /// </summary>
        public byte P2 { get; }

        /// <summary>
        /// Длина данных
        /// </summary>
        public byte LC { get; }

        /// <summary>
        /// Данные apdu-команды
        /// </summary>
        public byte[] DATA { get; }

        /// <summary>
        /// Ожидаемая длина ответа
        /// </summary>
        public byte LE { get; }

        /// <summary>
        /// Сообщение - массив байт apdu-команды
        /// </summary>
        public byte[] Command { get; private set; }

        #endregion

        #region Закрытые методы

        /// <summary>
        /// Создает массив байт apdu-команды
        /// </summary>
        /// <returns>массив байт</returns>
        private byte[] CreateCommand()
        {
            byte[] apduCommand;
            if (DATA == null)
            {
                // With no data the command is the 4 header bytes plus Le only when Le is nonzero,
                // e.g. 5 bytes for Le = 0x10.
                apduCommand = new byte[minParamsCnt + (LE == 0 ? 0 : 1)];
                if (LE > 0)
                {
                    apduCommand[minParamsCnt] = LE;
                }
            }
            else
            {
                // With data the layout is header, one length byte, then data; LE is not appended.
                // Three data bytes give 8 bytes.
                apduCommand = new byte[minParamsCnt + 1 + DATA.Length];
                for (int i = 0; i < DATA.Length; i++)
                {
                    apduCommand[i + minParamsCnt + 1] = DATA[ i ];
                }
                // The length is cast to byte, so data longer than 255 bytes wraps around.
                apduCommand[ minParamsCnt ] = ( byte )DATA.Length;
            }
            apduCommand[0] = CLA;
            apduCommand[1] = INS;
            apduCommand[2] = P1;
            apduCommand[3] = P2;
            
            return apduCommand;
        }

        private byte[] CreateCommand2()
        {
            byte[] apduCommand;
            if (DATA == null)
            {
                apduCommand = new byte[minParamsCnt + (LE == 0 ? 0 : 1)];
                if (LE > 0)
                {
                    apduCommand[minParamsCnt] = LE;
                }
            }
            else
            {
                // Two extra bytes are reserved: data starts at index 5 and the last byte holds LE.
                apduCommand = new byte[minParamsCnt + 2 + DATA.Length];
                apduCommand[apduCommand.Length - 1] = LE;
                for (int i = 0; i < DATA.Length; i++)
                {
                    apduCommand[i + minParamsCnt + 1] = DATA[ i ];
                }
                apduCommand[ minParamsCnt ] = ( byte )DATA.Length;
            }
            apduCommand[0] = CLA;
            apduCommand[1] = INS;
            apduCommand[2] = P1;
            apduCommand[3] = P2;
            // Index 4 is set to the caller's LC, replacing the data length written above.
            apduCommand[4] = LC;

            return apduCommand;
        }

        #endregion
    }
}
