/*
 * Holds the data for one RC_23 report item: scalar fields, two single related objects and several
 * child lists, next to an empty part of the static partial class RcReportQueries.
 */
using System;
using System.Collections.Generic;

namespace SolteTia.Reports
{
    /// <summary>
    /// Отчеты
    /// </summary>
    public static partial class RcReportQueries
    {
    }

    public sealed class RC_23
    {
        public int Isn { get; set; }
        public string freeNum { get; set; }
        /// <summary>
        /// If never set, this stays DateTime.MinValue rather than null.
        /// </summary>
        public DateTime docDate { get; set; }
        public string annotat { get; set; }
        /// <summary>
        /// This and PersonExe have no initializer, so they stay null until assigned.
        /// </summary>
        public DocGroup_23 docgroupCl { get; set; }
        public Department_23 PersonExe { get; set; }
        /// <summary>
        /// Each list starts empty, so items can be added at once, though a setter may still replace
        /// it with null.
        /// </summary>
        public List<Rubric_23> refRubrics { get; set; } = new List<Rubric_23>();
        public List<Journal_23> journals { get; set; } = new List<Journal_23>();
        public List<DocSign_23> docSigns { get; set; } = new List<DocSign_23>();
        public List<Corresp_23> refCorresps { get; set; } = new List<Corresp_23>();
        public List<Send_23> refSends { get; set; } = new List<Send_23>();
        public List<Link_23> LinkRef { get; set; } = new List<Link_23>();
        public List<Visa_23> refVisas { get; set; } = new List<Visa_23>();
        public List<Resol_23> Resolutions { get; set; } = new List<Resol_23>();
    }
}
