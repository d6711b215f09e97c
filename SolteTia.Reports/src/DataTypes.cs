/*
 * Plain data classes describe document records: groups, rubrics, signatures, journal entries,
 * correspondents, sends, links, visas, resolutions with their replies, organizations, citizens,
 * contacts and departments. They nest inside each other, with Department_23 reused as signer, visa
 * holder, resolution author and reply executor, and Organiz_23 reused by correspondents, sends and
 * contacts. DocGroup_23 is the only type with logic: its constructor reads a loosely typed source
 * object and maps it to an EdDelo.RcType.
 */
using System;
using System.Collections.Generic;
using Microsoft.CSharp.RuntimeBinder;
using EdDelo;

namespace SolteTia.Reports
{


    public sealed class DocGroup_23
    {
        public DocGroup_23(object docgroupCl)
        {
            // The source is read through dynamic, so any object with an rcType member works; if
            // the member does not exist, the runtime binder throws instead of a compile error. The
            // value is turned into a string and matched exactly and case-sensitively against three
            // texts.
            string curSwitch = Convert.ToString(((dynamic)docgroupCl).rcType);
            switch (curSwitch)
            {
                case "Incoming":
                    this.rcType = RcType.Входящий;
                    break;
                // A "CitizenLetter" source maps to RcType.Письмо, so the text and the enum name
                // differ by design of this mapping.
                case "CitizenLetter":
                    this.rcType = RcType.Письмо;
                    break;
                case "Outgoing":
                    this.rcType = RcType.Исходящий;
                    break;
            }
        }


        /// <summary>
        /// A text that matches none of the cases leaves this property at default(RcType), because a
        /// getter-only property can only be set in the constructor.
        /// </summary>
        public EdDelo.RcType rcType { get; }
    }


    public sealed class Rubric_23
    {
        public string classifName { get; set; }

        public string parent_classifName { get; set; }
    }

    public sealed class DocSign_23
    {

        public Department_23 person { get; set; }
    }


    public sealed class Journal_23
    {
        public Nomenkl_23 nomenklCl { get; set; }

        public bool origFlag { get; set; }

        public DateTime? sendDate { get; set; }

        public JournalRecType RecType { get; set; }
    }

    public sealed class Nomenkl_23
    {
        public long eDocument { get; set; }

        public string nomNumber { get; set; }
    }


    public sealed class Corresp_23
    {
        public string CorrespNum { get; set; }

        public DateTime? CorrespDate { get; set; }

        public string CorrespSign { get; set; }

        public Organiz_23 Organiz { get; set; }
    }

    public sealed class Send_23
    {
        public Citizen_23 citizen { get; set; }

        public Organiz_23 organizCl { get; set; }

        public Department_23 department { get; set; }

        public DateTime? sendDate { get; set; }

        public string sendPerson { get; set; }
    }


    public sealed class Link_23
    {
        public TypeLink_23 TypeLink { get; set; }

        public string Linkinfo { get; set; }

        public string RcLink_num { get; set; }

        /// <summary>
        /// Unlike the other dates in these types this one is not nullable, so it holds
        /// DateTime.MinValue until it is set.
        /// </summary>
        public DateTime RcLink_dat { get; set; }
    }

    public sealed class Visa_23
    {
        public string Note { get; set; }

        public Department_23 person { get; set; }

        public DateTime? visaDate { get; set; }
    }

    /// <summary>
    /// Резолюция документа
    /// </summary>
    public sealed class Resol_23
    {
        #region <объявление метаданных>

        public int ISN { get; set; }

        public int? ItemNum { get; set; }

        public bool CanView { get; set; }

        public int Level { get; set; }

        public int Wei { get; set; }

        public DateTime? SendDate { get; set; }

        public ResKind kindResolution { get; set; }

        public DateTime? ResolDate { get; set; }

        public DateTime? PlanDate { get; set; }

        public DateTime? FactDate { get; set; }

        public string Text { get; set; }

        public string Reason { get; set; }

        public Department_23 Author { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new resolution can be given replies without a null check.
        /// </summary>
        public List<Reply_23> Replies { get; set; } = new List<Reply_23>();
        #endregion
    }

    /// <summary>
    /// Исполнитель резолюции
    /// </summary>
    public sealed class Reply_23
    {
        public bool Main { get; set; }

        public string Text { get; set; }

        public Department_23 Executor { get; set; }
    }

    public sealed class Organiz_23
    {
        public string ClassifName { get; set; }
    }

    public sealed class Citizen_23
    {

        public string citizenSurname { get; set; }

        public string citizenCity { get; set; }
    }

    public sealed class Contact_23
    {
        public Organiz_23 organizCl { get; set; }

        public string surName { get; set; }

        public string post { get; set; }
    }

    public sealed class Department_23
    {

        public string classifName { get; set; }

        public Contact_23 contact { get; set; }

        public string surName { get; set; }

        public string parent_due { get; set; }
    }

    public sealed class TypeLink_23
    {
        public int isn { get; set; }

        public int Name { get; set; }
    }
}
