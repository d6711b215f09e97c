/*
 * Queries the current document-system provider: it keeps the available cards that hold every
 * requested permission, passes the cards with the PODD_R right to a SQL lookup of departments, and
 * fetches a registration card by isn, turning a missing card into an exception or, in the
 * synchronous wrapper, into null plus a message.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using EdDelo;

namespace SolteTia.TelleNor
{
    public static class ApiQueriesCustom
    {
        public static async Task<List<DepartmentModel>> GetDepartmentsByDepositRightAsync()
        {
            var cards = GetCardList(CardPermission.PODD_R);
            return await SqlQueriesCustom.GetDepartmentsForNomenclsAsync(cards, false);
        }

        public static List<CardIndexModel> GetCardList(params CardPermission[] rights)
        {
            var list = new List<CardIndexModel>();
            foreach (var card in DeloProviderHolder.CurrentProvider.AvailableCards)
            {
                bool everyRightInCard = true;
                foreach (var right in rights)
                {
                    // Permissions are matched by their lower-cased string names, so case differs
                    // freely; with no rights passed, every card qualifies.
                    if (!card.Permissions.Any(x => x.ToString().ToLower() == right.ToString().ToLower())) everyRightInCard = false;
                }
                if (everyRightInCard)
                {
                    list.Add(new CardIndexModel(card.DCode, card.Isn, card.Name));
                }
            }
            return list;
        }

        public static async Task<EdRcOut> GetRcSafeAsync(int isn)
        {
            var rc = await DeloProviderHolder.CurrentProvider.GetEdRcOutAsync(isn);
            // A null result becomes a plain Exception, which GetRcSafe turns into its message.
            if (rc == null) throw new Exception("Документ не найден в СЭД");
            return rc;
        }

        /// <summary>
        /// Returns null and the reason instead of throwing.
        /// </summary>
        public static EdRcOut GetRcSafe(int isn, out string msg)
        {
            msg = null;
            // Task.Run runs the async lookup on a thread-pool thread while the caller blocks for
            // its result.
            try { return Task.Run(() => GetRcSafeAsync(isn)).GetAwaiter().GetResult(); }
            catch (Exception ex) { msg = ex.Message; return null; }
        }
    }
}
