using System.ComponentModel;

namespace EdCryptoW.CryptAPI.KP
{
    /// <summary>
    /// Операция NT Client Software (имя значения - адрес операции)
    /// </summary>
    public enum KpOperationKind
    {
        sign,
        data_groups,
        cryptocard,
        sign_cms_ac,
        sign_kta_cms_ac,
        verify_cms,
        sauth,
        bauth,
        sign_kta_cms,
        select_auth
    }

    /// <summary>
    /// Носитель ключа, выбранный в NT Client Software
    /// </summary>
    public enum KpDeviceKind
    {
        Unknoun,
        AvPass,
        IdCard
    }

    /// <summary>
    /// Коды ошибок NT Client Software
    /// </summary>
    public enum KpErrors
    {
        [Description("Ошибок нет")]
        NO_ERROR_0 = 0,
        [Description("Ввод пароля отменен")]
        PASSWORD_ENTRY_CANCELED = 11,
        [Description("Неверный пароль")]
        PASSWORD_FIAL_25537 = 25537
    }

    /// <summary>
    /// Ответ NT Client Software
    /// </summary>
    public interface IKpResponse
    {
    }
}
