/*
 * ShowInfo passes a window handle to EdCrypto.AvCmShowObjectInfo together with fixed Russian
 * title, caption and button texts.
 */
using System;
using EdExtensions;

namespace EdCryptoW
{
    public static class UiInformer
    {

        public static void ShowInfo(IntPtr handle)
        {
            CryptAPI.Avest.EdCrypto.AvCmShowObjectInfo(handle, "Просмотр", "Информация", "ОК");
        }




    }
}
