using System.Threading.Tasks;

namespace EdDelo
{
    /// <summary>
    /// Процедуры изменения данных СЭД через API СЭД
    /// </summary>
    public sealed class EapiStoredProcedures : _BaseSubProvider, IStoredProcedures
    {
        public Task EditArAsync(int rcIsn, string apiName, string value, DataTypeKind dataType)
        {
            EosLogic.Session.EditAr(rcIsn, apiName, value);
            return Task.FromResult(0);
        }
    }
}
