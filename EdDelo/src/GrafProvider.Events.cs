/*
 * Handles approval events for a file in a case. Echo reads the file's EDS state code and either
 * warns the user, sends two document-handler requests, or starts the template-picker flow.
 * SpeakNext loads the case, file and folder, builds a member record carrying a refusal or return
 * message, and opens a new registration with it. Both methods send their requests through
 * SignallingRouter.Go and finish by calling MessagePump.WalkerDown.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Remoting.Lifetime;
using System.Threading.Tasks;
using System.Windows.Forms;
using EdExtensions.ObjExtensions;
using EdModels.DataModels;
using EdModels.DataModels.Classes;
using EdStorage;
using EdWpfPack.UtilsWpf;
using LinqKit;
using Microsoft.CSharp.RuntimeBinder;

#endregion

namespace EdDelo
{
    /// <summary>
    /// Провайдер работы с делами в графе
    /// </summary>
    public sealed partial class GrafProvider: BaseProvider, IDeloProvider
    {



        #region Обработка событий

        /// <summary>
        /// The path argument is used only by the template-picker flow at the end; it is ignored
        /// when a state code returns early.
        /// </summary>
        public async Task Echo(int rcIsn = 0, int fileIsn = 0, string path = null)
        {
            try
            {   
                dynamic x;
                var file = await FileProvider.GetFile(fileIsn);
                var folder = await FileProvider.GetFolder((int) file.FolderIsn);

                // Codes 1, 30, 51 and 56 each return early, and 30 and 51 take the same two steps.
                // For example, state 30 sends a dochandle request with the case and file, then a
                // second dochandle request with "close". Any other code falls through to the
                // template picker.
                switch ((int)file.EdsStateCif)
                {
                    // Что-то пошло не так
                    case 1:

                        MessageBox.Show(@"В файле " + ((string)file.Title).Limit(50).HardAdds() + @" невозможно определить следующего участника согласования. Укажите список шаблонов, в который входит хотя бы один человек - участник согласования", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        x = new ExecutorStruct(RcMode.Ok, "nsi,sendlisttemplatespiker", rcIsn, fileIsn);
                        var e2 = (ExecutorStruct)SignallingRouter.Go(x, false);
                        return;

                    // Согласование завершено вне очереди - надо закрыть файл
                    case 30:

                        x = new ExecutorStruct(RcMode.Ok, "rc,dochandle", rcIsn, fileIsn);
                        var e3 = (ExecutorStruct)SignallingRouter.Go(x, false);
                        x = new ExecutorStruct(RcMode.Ok, "rc,dochandle", "close");
                        e3 = (ExecutorStruct)SignallingRouter.Go(x, false);
                        return;

                    // Согласование завершено вне очереди - надо закрыть файл
                    case 51:

                        x = new ExecutorStruct(RcMode.Ok, "rc,dochandle", rcIsn, fileIsn);
                        var e4 = (ExecutorStruct)SignallingRouter.Go(x, false);
                        x = new ExecutorStruct(RcMode.Ok, "rc,dochandle", "close");
                        e4 = (ExecutorStruct)SignallingRouter.Go(x, false);
                        return;

                    // Следующий уровень в Дочах сломан, выдаем ошибку
                    case 56:

                        MessageBox.Show(
                            @"Ошибка формата. Невозможно определить следующую очередь согласования."
                            + "\r\n"
                            + @"Сообщите о данном случае с указанием номера дела " + RcIsn.Val(rcIsn) + " " + @"в Службу Технической поддержки",
                            "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                }

                

                // Reached only for state codes other than 1, 30, 51 and 56.
                var cnf = new DeployFlowStruct(rcIsn, fileIsn, "nsi", "sendlisttemplatespiker", path);
                var deploy = (ExecutorStruct)SignallingRouter.Go(cnf, false);
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // Runs on every exit, whether the method returns early, falls through or catches
                // an exception.
                MessagePump.WalkerDown();
            }
        }


        /// <summary>
        /// Contains no await, so it runs synchronously and returns a completed task holding true.
        /// </summary>
        async Task<object> SpeakNext(int rcIsn, int fileIsn)
        {
            dynamic x;

            x = new ExecutorStruct(RcMode.GetOne, "rc", rcIsn);
            var rc = (ExecutorStruct)SignallingRouter.Go(x);

            x = new ExecutorStruct(RcMode.Set, "rcview",1,0,null,null,false,true);
            var e5 = (ExecutorStruct)SignallingRouter.Go(x);

            x = new ExecutorStruct(RcMode.GetOne, "file", fileIsn);
            var file = (ExecutorStruct)SignallingRouter.Go(x);

            // The folder is located through the file's FOLDER_ISN, and its EDS_USERS_ISNS decides
            // where the member record comes from.
            var fIsn = (int) file.Result.FOLDER_ISN;
            x = new ExecutorStruct(RcMode.GetOne, "folder", fIsn);
            var folder = (ExecutorStruct)SignallingRouter.Go(x);

            string messNextDecU;
            // Code 32 selects the return-for-revision text; every other code selects the refusal
            // text.
            switch ((int)file.Result.EDS_STATE_CIF)
            {
                case 32:
                    messNextDecU = "Согласующий участник вернул дело на доработку.";
                    break;
                default:
                    messNextDecU = "Согласующий участник отказал в запрашиваемом согласовании.";
                    break;
            }

            

            dynamic mbr;
            // If the folder lists outgoing-mail users, the current user's uadmin record is used.
            // Otherwise a record with one HTML_ERROR field is built for the current user id and
            // given the administrator message.
            if (folder.Result.EDS_USERS_ISNS != null)
            {
                x = new ExecutorStruct(RcMode.GetOne, "uadmin", App.I.Uid);
                var user = (ExecutorStruct)SignallingRouter.Go(x);
                mbr = user.Result;
            }
            else
            {
                var stru = new Structure()
                        .AddString("HTML_ERROR");
                mbr = stru.Instantiate(App.I.Uid);
                mbr.HTML_ERROR = "Администратор не заполнил пользователей для исходящих писем организации";
            }
            // Both branches must yield a dynamic record that accepts COMMENT_TXT.
            mbr.COMMENT_TXT = messNextDecU;

            // Passes the member record to the new registration through the "std,consult2,mbr_decu"
            // UI entry. The Echo request on "reg" is sent after it.
            x = new ExecutorStruct(RcMode.New, "reg", rcIsn, null, null, new UiPlus("std,consult2,mbr_decu", mbr));
            var reg = (ExecutorStruct)SignallingRouter.Go(x);

            x = new ExecutorStruct(RcMode.Echo, "reg");
            var s = (ExecutorStruct)SignallingRouter.Go(x);

            // This call is not in a finally block, so it is skipped if any request above throws.
            MessagePump.WalkerDown();

            return true;
        }

        #endregion

    }
}
