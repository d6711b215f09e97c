/*
 * The message names the expected type T and the actual DataContext type, which is empty when that
 * context is null.
 */
namespace MELVILIA.AIS.App;
using System;

internal sealed class MismatchDataContextTypeException<T> : Exception
{
    public MismatchDataContextTypeException(object currentDataContext)
        : base($"Ожидается тип DataContext: '{typeof(T).Name}', Присвоен: '{currentDataContext?.GetType()?.Name}'.")
    {
    }
}
