/*
 * Builds GraphQL query strings by concatenation and runs each through ExecuteScalarAsync, which
 * yields one typed value. GetRcArValue is a blocking wrapper over GetRcArValueAsync, and the
 * cabinet lookup stores its result in a property instead of returning it.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace EdDelo
{
    public sealed partial class GrafProvider : BaseProvider, IDeloProvider
    {
        public async Task ViewPrjAsync(int isn)
        {
            // With isn 42 the URL ends in "/Project/#rc_id=42".
            Process.Start(string.Format("{0}/Project/#rc_id={1}", CoreHost.BaseUrl, isn));
            await Task.Delay(10);
        }

        public bool IsDeloInstalled()
        {
            return true;
        }

        public string GetRcArValue(int rcIsn, string arName)
        {
            string result = string.Empty;
            // The caller blocks until the query finishes, and a null result becomes an empty
            // string.
            Task.Run(async () =>
            {
                string res = await GetRcArValueAsync(rcIsn, arName);
                result = res ?? string.Empty;
            }).Wait();
            return result;
        } 

        public async Task<string> GetRcArValueAsync(int rcIsn, string arName)
        {
            // arName becomes a field name inside the query, so it must be a valid field; rcIsn 5
            // and "X" give {getDocRc(isnDoc: 5){arRcValue{X}}}.
            string cmd = "{getDocRc(isnDoc: " + rcIsn + "){arRcValue{" + arName + "}}}";
            return await ExecuteScalarAsync<string>(cmd);
        }

        public async Task<bool> IsForwardGroupSelectedForDocGroupAsync(int dgIsn)
        {
            int firstItems = 2000;
            string cmd = "{docDefaultValuesPg(first:" + firstItems + ",filter:{and:[{isnDocgroup:{equal:{value:" + dgIsn + "}}}{defaultId:{equal:{value:" + "\"ISN_CARD_REG_FORWARD_W\"" + "}}}]}){items{value}}}";
            // Returns true only for exactly "1"; null or any other value gives false.
            return await ExecuteScalarAsync<string>(cmd) == "1";
        }

        public async Task GetIsnOfMainCabinetOfMainCardOfCurrentUserAsync()
        {
            ExternalLogger.Write("GetIsnOfMainCabinetOfMainCardOfCurrentUserAsync ...", "GetIsnOfMainCabinetOfMainCardOfCurrentUserAsync");
            string cmd = "{getCurrentUserCl{userCardsPg(first:1,filter:{homeCard:{equal:{value:1}}}){items{userCabinetsPg(first:1,filter:{homeCabinet:{equal:{value:1}}}){items{isnCabinet}}}}}}";
            // Takes the first home cabinet of the user's first home card.
            IsnOfMainCabinetOfMainCardOfCurrentUser = await ExecuteScalarAsync<int>(cmd);
            ExternalLogger.Write("GetIsnOfMainCabinetOfMainCardOfCurrentUserAsync ok", "GetIsnOfMainCabinetOfMainCardOfCurrentUserAsync");
        }
    }
}
