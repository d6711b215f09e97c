using System.Threading.Tasks;

namespace SolteTia.TelleNor
{
    public static class NomenclChanger
    {
        /// <summary>
        /// Password of the owner's web user for the direct connection; the program sets it from its settings.
        /// </summary>
        public static string WebUserPassword { get; set; }

        public static async Task ChangeDeloStateAsync(int deloIsn, DeloState newState)
        {
            if (DeloProviderHolder.ApiKind == EdDelo.DeloApiKind.Eapi) ChangeDeloState_EAPI(deloIsn, newState);
            else await ChangeDeloState_GRAFAsync(deloIsn, newState);
        }

        private static void ChangeDeloState_EAPI(int deloIsn, DeloState newState)
        {
            string server = DeloProviderHolder.CurrentProvider.DB_SERVER;
            string owner = DeloProviderHolder.CurrentProvider.DB_OWNER;
            string connString;
            if (EdDelo.EapiStatic.OfficeIni.DBMSType == EdDelo.DatabaseKind.MSSQL)
                connString = "Data Source=" + server + "; Initial Catalog=" + owner + "_DB; User Id=" + owner + "_web_user; Password=" + WebUserPassword + "; Provider=SqlOleDb";
            else
                connString = "Provider=OraOLEDB.Oracle;Data Source=" + server + ";User Id=" + owner + "_web_user;Password=" + WebUserPassword + ";DBA Privilege=SYSDBA;";
            using (var cn = new System.Data.OleDb.OleDbConnection(connString))
            {
                cn.Open();
                string commandText = "select closed from nomenkl_cl where isn_lclassif=?";
                System.Data.OleDb.OleDbCommand dc = new System.Data.OleDb.OleDbCommand(commandText, cn);
                dc.Parameters.AddWithValue("@isn", deloIsn);
                bool deloIsClosed = System.Convert.ToBoolean(dc.ExecuteScalar());
                if (!deloIsClosed && newState == DeloState.Закрыто)
                {
                    commandText = "update nomenkl_cl set closed=1, arch_flag=1 where isn_lclassif=?";
                    dc = new System.Data.OleDb.OleDbCommand(commandText, cn);
                    dc.Parameters.AddWithValue("@isn", deloIsn);
                    dc.ExecuteNonQuery();

                    commandText = "update nomenkl_cl set close_who=? where isn_lclassif=?";
                    dc = new System.Data.OleDb.OleDbCommand(commandText, cn);
                    dc.Parameters.AddWithValue("@who", DeloProviderHolder.CurrentProvider.ActiveUser.Isn);
                    dc.Parameters.AddWithValue("@isn", deloIsn);
                    dc.ExecuteNonQuery();
                }
                if (deloIsClosed && newState == DeloState.Открыто)
                {
                    commandText = "update nomenkl_cl set closed=0, arch_flag=0, close_who=null, close_date=null where isn_lclassif=?";
                    dc = new System.Data.OleDb.OleDbCommand(commandText, cn);
                    dc.Parameters.AddWithValue("@isn", deloIsn);
                    dc.ExecuteNonQuery();
                }
                cn.Close();
            }
        }

        private static async Task ChangeDeloState_GRAFAsync(int deloIsn, DeloState newState)
        {
            //узнать состояние дела
            var query = $"{{getNomenklCl(isnLclassif:{deloIsn}){{closed}}}}";
            dynamic objQuery1 = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
            if (objQuery1.data.getNomenklCl == null) return;
            long deloClosed = (long)objQuery1.data.getNomenklCl.closed;
            //закрыть/открыть дело

            if (deloClosed == 0 && newState == DeloState.Закрыто)
            {
                query = $"mutation {{updateNomenklCl(input:{{clientMutationId:\"zarkNomenkl\",data:{{isnLclassif:{deloIsn},closed:1,archFlag:1,closeWho:{DeloProviderHolder.CurrentProvider.ActiveUser.Isn}}}}}){{success,clientMutationId,message,messageCode,systemMessage}}}}";
                dynamic objQuery = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
                EdDelo.ErrorsProcessor.ProcessObjErrors(objQuery.data.updateNomenklCl);
            }

            if (deloClosed == 1 && newState == DeloState.Открыто)
            {
                query = $"mutation {{updateNomenklCl(input:{{clientMutationId:\"zarkNomenkl\",data:{{isnLclassif:{deloIsn},closed:0,archFlag:0,closeWho:null,closeDate:null}}}}){{success,clientMutationId,message,messageCode,systemMessage}}}}";
                dynamic objQuery = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
                EdDelo.ErrorsProcessor.ProcessObjErrors(objQuery.data.updateNomenklCl);
            }
        }

    }
}
