/*
 * Models departments of the organisation structure for tree display. DepartmentModel carries
 * database fields, a list of nomenclature entries and a TreeStatus derived from its child and
 * deleted flags. BaseDepartmentNode is a lighter node that keeps a reference back to its
 * DepartmentModel. Both display their caption or classifier name through ToString.
 */
using EdDelo;
using SolteTia.Constants;
using SolteTia.Enums;
using SolteTia.Extensions;
using System;
using System.Collections.Generic;

namespace SolteTia.TelleNor
{
    public class BaseDepartmentNode
    {
        /// <summary>
        /// The model this node was built from, kept alongside copied fields such as Isn and
        /// Caption.
        /// </summary>
        public DepartmentModel Source { get; set; }
        public bool IsNode { get; set; }
        public string Due { get; set; }
        public int Isn { get; set; }
        public int? IsnParent { get; set; }
        public string Caption { get; set; }
        public bool IsDeleted { get; set; }
        public bool EST_PRAVO { get; set; }

        public override string ToString()
        {
            return Caption;
        }
    }

    public class DepartmentModel
    {
        public DepartmentModel(
            string classif_name, 
            int isn_node, int isn_high_node,
            string due, 
            DateTime? start_date, 
            DateTime? end_date,
            bool deleted,
            string department_due,
            bool haschild,
            string index,
            int is_node,
            string parentDue = null)
        {
            CLASSIF_NAME = classif_name;
            ISN_NODE = isn_node;
            ISN_HIGH_NODE = isn_high_node;
            DUE = due;
            START_DATE = start_date;
            END_DATE = end_date;
            DELETED = deleted;
            DEPARTMENT_DUE = department_due;
            // Always starts as an empty list, so callers can add entries without a null check;
            // parentDue is null when omitted.
            NomenclList = new List<NomenclDeloModel>();
            HasChild = haschild;
            Index = index;
            IS_NODE = is_node;
            ParentDue = parentDue;
        }

        public string CLASSIF_NAME { get; private set; }
        public int ISN_NODE { get; private set; }
        public int ISN_HIGH_NODE { get; private set; }
        public string DUE { get; private set; }
        public DateTime? START_DATE { get; set; }
        public DateTime? END_DATE { get; set; }
        public bool DELETED { get; set; }
        public string DEPARTMENT_DUE { get; set; }
        public List<NomenclDeloModel> NomenclList { get; set; }
        public bool HasChild { get; set; }
        public int IS_NODE { get; set; }
        /// <summary>
        /// Maps the two flags to four states: child and not deleted gives ContainChilds, no child
        /// and deleted gives NoChilds_Deleted, both give ContainChilds_Deleted, and neither gives
        /// NoChild.
        /// </summary>
        public DepTreeStatusKind TreeStatus
        {
            get
            {
                if (HasChild && !DELETED)
                    return DepTreeStatusKind.ContainChilds;
                else if (!HasChild && DELETED)
                    return DepTreeStatusKind.NoChilds_Deleted;
                else if (HasChild && DELETED)
                    return DepTreeStatusKind.ContainChilds_Deleted;
                else
                    return DepTreeStatusKind.NoChild;
            }
        }
        public bool EST_PRAVO { get; set; }

        /// <summary>
        /// Get-only, so Index and ParentDue can be set only through the constructor.
        /// </summary>
        public string Index { get; }
        public string ParentDue { get; }

        public override string ToString()
        {
            return CLASSIF_NAME;
        }
    }
}
