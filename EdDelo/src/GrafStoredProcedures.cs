/*
 * Saves organization contacts and additional document attribute values by building GraphQL query
 * and mutation text and sending it through Owner. SaveContactWebAsync first resolves the
 * organization id from its due code. It then either checks for a duplicate and creates the
 * contact, or updates an existing one. EditArAsync turns an API name into a field name and writes
 * one value. Every mutation response goes through ErrorsProcessor, request-level errors first and
 * then the mutation object's own result, and ToGrafLiteral quotes string values.
 */
using System;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using EdStorage;

namespace EdDelo
{
    public sealed class GrafStoredProcedures : _BaseSubProvider, IStoredProcedures
    {
        /*
         Сохранение контакта организации (вариант узла GraphQl)

         log:
         a) create contact
         {"data":{"createContact":{"success":true,"clientMutationId":"createContact", "message":null, "messageCode":120, "systemMessage":null, "data":{"isnContact":1003530}}}}

         b) update contact
         "{"data":{"updateContact":{"success":true,"clientMutationId":"updateContact","message":null,"messageCode":130,"systemMessage":"Не верные входные значения метода InvokeMember","data":{"isnContact":2005979}}}}"

         */
        public async Task<int> SaveContactWebAsync(string oper, int contactIsn, string depDue, string orgDue, string surname/*Last*/, string surnameDp/*Patronymic*/, string duty, string dep, string phoneLocal, string phone, string fax, string email, string note)
        {
            // A null or empty result means no organization was found; the filter below then
            // matches isnOrganiz null and the mutations leave isnOrganiz out.
            string orgIsn = await Owner.ExecuteScalarAsync<string>("{getOrganizCl(due:" + ToGrafLiteral(orgDue) + ") {isnNode}}");

            // Only "I" (create) and "U" (update) are accepted; any other code, including null,
            // reaches the default branch.
            switch (oper)
            {
                case "I":
                    // The duplicate check matches surname, duty, department and organization
                    // exactly, a contact without organization by null; any returned id means a
                    // matching contact already exists, so nothing is created and 0 is returned
                    // instead of an id.
                    var isnCl = await Owner.ExecuteScalarAsync<string>("{contactsPg(first:2000,filter:{and:[{surname:{equal:{value:" + ToGrafLiteral(surname) + "}}}{duty:{equal:{value:" + ToGrafLiteral(duty) + "}}}{department:{equal:{value:" + ToGrafLiteral(dep) + "}}}{isnOrganiz:{equal:{value:" + (string.IsNullOrEmpty(orgIsn) ? "null" : orgIsn) + "}}}]}){items{isnContact}}}");
                    if (!string.IsNullOrEmpty(isnCl)) return 0;

                    // Each field is added, followed by a space, only when it has a value. Duty is
                    // the exception, tested against null only, so an empty duty is still sent as
                    // an empty string while other empty fields are left out.
                    var req = "mutation{createContact(input:{clientMutationId:\"createContact\",data:{"
                        + (string.IsNullOrEmpty(orgIsn) ? string.Empty : "isnOrganiz:" + orgIsn + " ")
                        + (string.IsNullOrEmpty(surname) ? string.Empty : "surname:" + ToGrafLiteral(surname) + " ")
                        + (duty == null ? string.Empty : "duty:\"" + duty.FixForGrafSubquery() + "\" ")
                        + (string.IsNullOrEmpty(dep) ? string.Empty : "department:" + ToGrafLiteral(dep) + " ")
                        + (string.IsNullOrEmpty(phoneLocal) ? string.Empty : "phoneLocal:" + ToGrafLiteral(phoneLocal) + " ")
                        + (string.IsNullOrEmpty(phone) ? string.Empty : "phone:" + ToGrafLiteral(phone) + " ")
                        + (string.IsNullOrEmpty(fax) ? string.Empty : "fax:" + ToGrafLiteral(fax) + " ")
                        + (string.IsNullOrEmpty(email) ? string.Empty : "eMail:\"" + email.FixForGrafSubquery() + "\" ")
                        + (string.IsNullOrEmpty(note) ? string.Empty : "note:\"" + note.FixForGrafSubquery() + "\" ")
                        + "}}){success,clientMutationId,message,messageCode,systemMessage,data{isnContact}}}";
                    dynamic vsNew = await Owner.ExecuteDynamicAsync(req);
                    // Request-level errors are checked before data.createContact is read, because
                    // that member access on the dynamic result is resolved only at run time.
                    ErrorsProcessor.ProcessRequestErrors(vsNew);
                    ErrorsProcessor.ProcessObjErrors(vsNew.data.createContact);
                    // The new id comes from the nested data object of the response, for example
                    // 1003530 for a successful create.
                    return (int)vsNew.data.createContact.data.isnContact;

                case "U":
                    // The contact id is followed by a comma and then the same optional fields as
                    // in a create, so any field passed empty or null is absent from the update.
                    req = "mutation{updateContact(input:{clientMutationId:\"updateContact\",data:{isnContact:" + contactIsn + ","
                        + (string.IsNullOrEmpty(orgIsn) ? string.Empty : "isnOrganiz:" + orgIsn + " ")
                        + (string.IsNullOrEmpty(surname) ? string.Empty : "surname:" + ToGrafLiteral(surname) + " ")
                        + (duty == null ? string.Empty : "duty:\"" + duty.FixForGrafSubquery() + "\" ")
                        + (string.IsNullOrEmpty(dep) ? string.Empty : "department:" + ToGrafLiteral(dep) + " ")
                        + (string.IsNullOrEmpty(phoneLocal) ? string.Empty : "phoneLocal:" + ToGrafLiteral(phoneLocal) + " ")
                        + (string.IsNullOrEmpty(phone) ? string.Empty : "phone:" + ToGrafLiteral(phone) + " ")
                        + (string.IsNullOrEmpty(fax) ? string.Empty : "fax:" + ToGrafLiteral(fax) + " ")
                        + (string.IsNullOrEmpty(email) ? string.Empty : "eMail:\"" + email.FixForGrafSubquery() + "\" ")
                        + (string.IsNullOrEmpty(note) ? string.Empty : "note:\"" + note.FixForGrafSubquery() + "\" ")
                        + "}}){success,clientMutationId,message,messageCode,systemMessage}}";
                    dynamic vsOld = await Owner.ExecuteDynamicAsync(req);
                    ErrorsProcessor.ProcessRequestErrors(vsOld);
                    ErrorsProcessor.ProcessObjErrors(vsOld.data.updateContact);
                    // The update response requests no data, so the caller's own contactIsn is
                    // returned once both error checks pass.
                    return contactIsn;

                default:
                    // Unknown operation codes throw rather than fall back to a create or an
                    // update.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Записывает значение дополнительного реквизита РК (строки - в кавычках, числа - как есть);
        /// имя API СЭД ("Nzey_Id_Document") на сервере СЭД пишется без подчеркиваний ("nzeyIdDocument")
        /// </summary>
        public async Task EditArAsync(int rcIsn, string apiName, string value, DataTypeKind dataType)
        {
            // The name is used with underscores removed and its first letter lowered; for example
            // "Ab_Cd" becomes "AbCd" and then "abCd". An empty name, or one made only of
            // underscores, throws at field[0].
            string field = apiName.Replace("_", string.Empty);
            field = char.ToLower(field[0]) + field.Substring(1);
            // A null value is sent as GraphQL null whatever its type. A Number is inserted
            // verbatim, so it must already be valid numeric text, and every other type is quoted.
            string literal = value == null ? "null" : dataType == DataTypeKind.Number ? value : ToGrafLiteral(value);
            // The field and its literal go into arRcValue of the document identified by rcIsn.
            dynamic result = await Owner.ExecuteDynamicAsync("mutation{updateDocRc(input:{clientMutationId:\"editAr\",data:{isnDoc:" + rcIsn
                + ",arRcValue:{" + field + ":" + literal + "}}}){success,clientMutationId,message,messageCode,systemMessage}}");
            ErrorsProcessor.ProcessRequestErrors(result);
            ErrorsProcessor.ProcessObjErrors(result.data.updateDocRc);
        }

        internal static string ToGrafLiteral(string value)
        {
            // JsonConvert.ToString wraps the text in double quotes and escapes quotes, backslashes
            // and control characters, so a"b becomes "a\"b". A null input yields "" rather than
            // null.
            return JsonConvert.ToString(value ?? string.Empty);
        }
    }
}
