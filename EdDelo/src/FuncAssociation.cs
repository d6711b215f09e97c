/*
 * Maps each card permission to the function-list value of the same name. The map is a static
 * dictionary that is built on the first read and then reused.
 */
using System.Collections.Generic;

namespace EdDelo
{
    public static class FuncAssociation
    {
        /// <summary>
        /// Stays null until Links is first read; after that every caller gets this same dictionary
        /// instance.
        /// </summary>
        private static Dictionary<CardPermission, FuncList> _Links = null;
        public static Dictionary<CardPermission, FuncList> Links
        {
            get
            {
                if (_Links == null)
                {
                    // Dictionary.Add throws on a repeated key, so a new pair must use a permission
                    // that is not already listed below.
                    _Links = new Dictionary<CardPermission, FuncList>();
                    _Links.Add(CardPermission.SovetRcUnits, FuncList.SovetRcUnits);
                    _Links.Add(CardPermission.Journal, FuncList.Journal);
                    _Links.Add(CardPermission.ControlList, FuncList.ControlList);
                    _Links.Add(CardPermission.SelfAssignment, FuncList.SelfAssignment);
                    _Links.Add(CardPermission.Reestr, FuncList.Reestr);
                    _Links.Add(CardPermission.Memorandum, FuncList.Memorandum);
                    _Links.Add(CardPermission.Orders, FuncList.Orders);
                    _Links.Add(CardPermission.Prepare, FuncList.Prepare);
                    _Links.Add(CardPermission.Completion, FuncList.Completion);
                    _Links.Add(CardPermission.Responses, FuncList.Responses);
                    _Links.Add(CardPermission.Accept, FuncList.Accept);
                    _Links.Add(CardPermission.Resend, FuncList.Resend);
                    _Links.Add(CardPermission.Remove, FuncList.Remove);
                    _Links.Add(CardPermission.Copy_paste, FuncList.Copy_paste);
                    _Links.Add(CardPermission.Laboratory, FuncList.Laboratory);
                    _Links.Add(CardPermission.MFC, FuncList.MFC);
                    _Links.Add(CardPermission.CitizenQ, FuncList.CitizenQ);
                    _Links.Add(CardPermission.RegisterOwn, FuncList.RegisterOwn);
                    _Links.Add(CardPermission.RecRoute, FuncList.RecRoute);
                    _Links.Add(CardPermission.SignPad, FuncList.SignPad);
                    _Links.Add(CardPermission.Agreement, FuncList.Agreement);
                }
                // A permission left out of this list is not found: the indexer throws
                // KeyNotFoundException for it, while TryGetValue returns false.
                return _Links;
            }
        }
    }
}
