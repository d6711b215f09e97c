/*
 * Builds a typed report object for one registration card by sending a fixed query, with the card
 * id inserted, to the current provider's dynamic executor and copying the returned tree into
 * objects. The single async method runs in order: insert the id, await the query, and return null
 * when the source node is empty. It then maps the card's scalar fields, followed by
 * correspondents, executor, resolutions, rubrics, journals, visas, signers and sends. Every
 * collection is walked with foreach over dynamic values, so a list absent from the response fails
 * at runtime instead of producing an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolteTia.Reports
{
    public static partial class RcReportQueries
    {
        /// <summary>
        /// Returns null when the response has no source node. Otherwise every list property of the
        /// result is assigned, possibly empty, while PersonExe stays unset when there is no
        /// executor.
        /// </summary>
        public static async Task<RC_23> GetRcForReportAsync(int rcIsn)
        {
            // The placeholder xxx marks where the card id goes. Replace changes every occurrence
            // of those three letters, so text added to this query must not contain them elsewhere.
            string rawQuery = @"
{
  source:getDocRc(isnDoc: xxx)
  {
    isnDoc,docDate,freeNum,annotat,
    docgroupCl{rcType},    
    refCorresps
    {
        correspNum,correspDate,correspSign
        organizCl{classifName}
    }
    personExe{classifName},
    resolutions
    {
        isnResolution,resolutionText,resolutionDate,kindResolution,planDate,layer,weight,sendDate,factDate,resume
        authorDepartment{surname},
        replies{department{surname}mainFlag,replyText}
    }
    refRubrics
    {
        rubricCl
        {
            rubricCode,classifName,isNode
            parentNode{rubricCode,classifName,isNode,isnNode}
        }
    }
    journals
    {
      isnJournal,origFlag,ownerFlag,notes,sendDate,recType,
      nomenklCl{eDocument,nomNumber}
    }
    refVisas
    {
        isnRefVisa,visaDate,note,
        person{contact{organizCl{classifName}}surname}
    }
    docSigns{person{classifName,parentNode{due}}}
    refSends
    {
        sendPerson,sendDate,
        organizCl{classifName},
        citizen{citizenSurname,citizenCity}
        department{classifName}
    }
  }
}";
            // For example, rcIsn 4711 turns the selector into getDocRc(isnDoc: 4711).
            string query_EPG = rawQuery.Replace("xxx", rcIsn.ToString());
            // The provider is read from the static holder at call time, so it has to be set before
            // this method runs.
            dynamic raw = await SolteTia.TelleNor.DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query_EPG);

            // Only the source node is checked; a missing data node throws at runtime because
            // access is dynamic.
            if (raw.data.source == null) return null;

            dynamic rc = raw.data.source;
            var result = new RC_23();
            result.Isn = Convert.ToInt32(rc.isnDoc);
            result.docDate = Convert.ToDateTime(rc.docDate);
            result.annotat = Convert.ToString(rc.annotat);
            result.freeNum = Convert.ToString(rc.freeNum);
            // The group node is passed whole to the DocGroup_23 constructor, which does its own
            // mapping.
            result.docgroupCl = new DocGroup_23(rc.docgroupCl);

            //Корреспонденты
            result.refCorresps = new List<Corresp_23>();
            foreach (var kor in rc.refCorresps)
            {
                var corr = new Corresp_23();
                corr.CorrespNum = kor.correspNum;
                corr.CorrespDate = kor.correspDate;
                corr.CorrespSign = kor.correspSign;
                // The organization is optional, and without it Organiz stays unset.
                if (kor.organizCl != null)
                    corr.Organiz = new Organiz_23 { ClassifName = kor.organizCl.classifName };

                result.refCorresps.Add(corr);
            }


            //Исполнитель
            if (rc.personExe != null)
            {
                // The executor is copied only by its classifier name, into a Department_23.
                result.PersonExe = new Department_23 { classifName = rc.personExe.classifName };
            }

            var result_Resolutions = new List<Resol_23>();
            foreach (var resol_item in rc.resolutions)
            {
                var resol = new Resol_23();

                // A resolution date that cannot be converted is swallowed here, leaving ResolDate
                // at its default.
                try { resol.ResolDate = Convert.ToDateTime(resol_item.resolutionDate); } catch { }

                if (resol_item.authorDepartment != null)
                {
                    resol.Author = new Department_23() { surName = resol_item.authorDepartment.surname };
                }



                resol.ISN = resol_item.isnResolution;
                resol.Text = Convert.ToString(resol_item.resolutionText);
                resol.Reason = Convert.ToString(resol_item.resume);
                resol.CanView = true;

                // The fact date is optional. When present it is converted and shifted with
                // ToLocalTime, which treats a value of unspecified kind as UTC, and a failed
                // conversion leaves FactDate unset.
                if (resol_item.factDate != null)
                {
                    try
                    {
                        var dt = Convert.ToDateTime(resol_item.factDate);
                        var localDT = dt.ToLocalTime();
                        resol.FactDate = localDT;
                    }
                    catch { }
                }

                resol.ItemNum = resol_item.itemNumber;


                resol.kindResolution = resol_item.kindResolution;
                resol.Level = resol_item.layer;
                resol.Wei = resol_item.weight;
                resol.PlanDate = resol_item.planDate;

                // Replies stays unset when a resolution has no replies. Reading Count requires the
                // replies list to be present in the response.
                if (resol_item.replies.Count > 0)
                {
                    resol.Replies = new List<Reply_23>();
                    foreach (var _repl in resol_item.replies)
                    {
                        var repl = new Reply_23();
                        // The null-conditional lets a reply without a department still get an
                        // Executor object.
                        repl.Executor = new Department_23 { surName = Convert.ToString(_repl.department?.surname) };
                        repl.Main = _repl.mainFlag;
                        repl.Text = Convert.ToString(_repl.replyText);
                        resol.Replies.Add(repl);
                    }
                }

                resol.ResolDate = resol_item.resolutionDate;
                resol.SendDate = resol_item.sendDate;


                result_Resolutions.Add(resol);
            }
            // OrderBy and ThenBy are stable sorts. For example, (weight, layer) pairs (2,0),
            // (1,3), (1,1) come out as (1,1), (1,3), (2,0), and equal pairs keep their response
            // order.
            result.Resolutions = result_Resolutions.OrderBy(x => x.Wei).ThenBy(x => x.Level).ToList();

            //Вопросы/Темы
            result.refRubrics = new List<Rubric_23>();
            foreach (var rub in rc.refRubrics)
            {
                var rubr = new Rubric_23();
                // rubricCl is read without a null check, so every rubric link must carry its
                // classifier. Only the parent's name is kept.
                rubr.classifName = rub.rubricCl.classifName;
                if (rub.rubricCl.parentNode != null)
                {
                    rubr.parent_classifName = rub.rubricCl.parentNode.classifName;
                }

                result.refRubrics.Add(rubr);
            }


            //Номенклатура
            result.journals = new List<Journal_23>();
            foreach (var jour in rc.journals)
            {
                var jo = new Journal_23();
                jo.RecType = jour.recType;

                //номенклатура
                jo.nomenklCl = new Nomenkl_23();
                // The journal's nomenclature node is dereferenced unconditionally, so each journal
                // entry needs one.
                jo.nomenklCl.eDocument = jour.nomenklCl.eDocument;
                jo.nomenklCl.nomNumber = jour.nomenklCl.nomNumber;

                jo.origFlag = jour.origFlag;
                jo.sendDate = jour.sendDate;

                result.journals.Add(jo);
            }


            //Согласующие
            result.refVisas = new List<Visa_23>();
            foreach (var rv in rc.refVisas)
            {
                var vis = new Visa_23();
                vis.Note = rv.note;
                if (rv.person != null)
                {
                    // The visa person is built as a Department_23. Contact, contact organization
                    // and parent due are nested in only when their nodes exist.
                    vis.person = new Department_23();
                    vis.person.classifName = rv.person.classifName;
                    vis.person.surName = rv.person.surname;
                    if (rv.person.contact != null)
                    {
                        vis.person.contact = new Contact_23();
                        vis.person.contact.post = rv.person.contact.duty;
                        vis.person.contact.surName = rv.person.contact.surname;
                        if (rv.person.contact.organizCl != null)
                        {
                            vis.person.contact.organizCl = new Organiz_23();
                            vis.person.contact.organizCl.ClassifName = rv.person.contact.organizCl.classifName;
                        }
                    }
                    if(rv.person.parentNode != null)
                    {
                        vis.person.parent_due = rv.person.parentNode.due;
                    }
                        
                }

                vis.visaDate = rv.visaDate;

                result.refVisas.Add(vis);
            }



            //Подписанты
            result.docSigns = new List<DocSign_23>();
            foreach (var rs in rc.docSigns)
            {
                var ds = new DocSign_23();
                // Each signer's person node is dereferenced without a check, and only its
                // classifier name is copied.
                ds.person = new Department_23();
                ds.person.classifName = rs.person.classifName;
                result.docSigns.Add(ds);
            }


            //Рассылки
            result.refSends = new List<Send_23>();
            foreach (var _rs in rc.refSends)
            {
                var rs = new Send_23();
                rs.sendDate = _rs.sendDate;
                rs.sendPerson = _rs.sendPerson;
                // Organization, citizen and department are each optional and mapped independently,
                // so a send may carry any combination of them.
                if (_rs.organizCl != null)
                {
                    rs.organizCl = new Organiz_23();
                    rs.organizCl.ClassifName = _rs.organizCl.classifName;
                }
                if (_rs.citizen != null)
                {
                    rs.citizen = new Citizen_23();
                    rs.citizen.citizenCity = _rs.citizen.citizenCity;
                    rs.citizen.citizenSurname = _rs.citizen.citizenSurname;
                }
                if (_rs.department != null)
                {
                    rs.department = new Department_23();
                    rs.department.classifName = _rs.department.classifName;
                }

                result.refSends.Add(rs);
            }

            // The result is a freshly built graph of typed objects that holds no dynamic nodes.
            return result;
        }
    }
}
