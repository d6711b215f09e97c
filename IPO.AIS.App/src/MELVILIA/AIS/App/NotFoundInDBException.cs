/*
 * ErrorText is a public field that is not passed to the base, so Message keeps the default.
 */
namespace MELVILIA.AIS.App;
using System;

internal sealed class NotFoundInDBException : Exception
{
    public NotFoundInDBException()
    {
    }

    public string ErrorText =
        "Данные по данному делу не найдены в базе данных. Пожалуйста обновите таблицу.";
}
