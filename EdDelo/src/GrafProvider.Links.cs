/*
 * Both methods find one file-nomenclature record for a registration card, either by its own id or
 * by searching records linked to a file id. When that record's doc kind is "С" or "Г", they ask
 * FloatyThatServiceClient for draft information keyed by the card id and the record's draft id.
 * GetLinks returns that as a link array and SaveFiles as a string; otherwise each returns null.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using LinqKit;
using Newtonsoft.Json.Linq;
using EdModels;
using EdControls;
using EdStorage;
using EdExtensions;
using EdWpfPack;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows;
using System.Net.Http;
using System.IO;
using System.Drawing.Imaging;

namespace EdDelo
{
	public sealed partial class GrafProvider : BaseProvider, IDeloProvider
	{
		public async Task<DpRefLink[]> GetLinks(int rcIsn = 0, int fileIsn = 0, int annotationIsn = 0, int docIsn = 0, int filenomIsn = 0)
		{
			try
			{
				var ftsc = new FloatyThatServiceClient();
				filesNomenklForDoc filenom = null;
				if(filenomIsn != 0)
				{
				    var result = await context.GetAsync("getFileNomById", 
						new Option("filenom_isn", filenomIsn.ToString()));
				    filenom = result.Result;
				}
				else
				{
				    var lstfilenom = await context.GetAsync("getFileNomsByFileIsn",
						new Option("filenom_info_isn", fileIsn.ToString()),
						new Option("rc_isn", rcIsn.ToString()),
						new Option("toplinked", "1"));
					// With several matches, the record whose filenom_code splits into the most
					// directory-separator segments wins; e.g. "A\B" gives 2 and "A\B\C" gives 3,
					// so the second is taken. Ties keep input order because OrderByDescending is
					// stable.
					if(lstfilenom.Result.Count() > 1)
					filenom = (filesNomenklForDoc)(from f in lstfilenom.Result
						let k = f.Property<JToken>("filenom_code").ToString().Split(new char[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Count()
						select new { file = f, klength = k }).OrderByDescending(f => f.klength).ElementAt(0).file;
					else filenom = lstfilenom.Result.FirstOrDefault();
				}

				// filenom_draft_delo_isn must hold a value here, or .Value throws
				// InvalidOperationException, which this catch does not handle.
				if(filenom != null && (filenom.fileNomDocKind == "С" || filenom.fileNomDocKind == "Г"))
				{
				    var lstlink = await ftsc.ENDraftInfoRQAsync(rcIsn.ToString(), filenom.filenom_draft_delo_isn.Value.ToString());

				    return lstlink;
                }
				return null;
			}
			catch (AggregateException aex)
			{
				// Only the first inner exception is re-wrapped and routed; any others are dropped.
				ExceptionRouter.HandleException(new AggregateException(new[]
				{
					aex.InnerException
				}));
				return null;
			}
		}

		public async Task<string> SaveFiles(int rcIsn, int fileIsn, int annotationIsn, int docIsn, string filenomCode, string targetFolder,
			bool addGuidFolder, int filenomIsn = 0)
		{
			filesNomenklForDoc filenom = null;
			// When only an annotation is given, its ann_info_isn supplies the file id for the
			// lookup below.
			if (fileIsn == 0 && annotationIsn != 0)
				fileIsn = (await context.GetAsync("getOneAnnById",
					new Option("rcIsn", rcIsn.ToString()),
					new Option("annotation_isn", annotationIsn.ToString()))).Result.ann_info_isn;
			if (filenomIsn > 0)
			{
				var Resultfilenom = await context.GetAsync("getFileNomById", 
					new Option("filenom_isn", filenomIsn.ToString()));
				filenom = Resultfilenom.Result;
			} else
			{				
				var Resultfilenom = await context.GetAsync("getFileNomsByFileIsn",
					new Option("filenom_info_isn", fileIsn.ToString()),
					new Option("rc_isn", rcIsn.ToString()),
					new Option("toplinked", "1"));
				if(Resultfilenom.Result.Count() > 1)
				filenom = (filesNomenklForDoc)(from f in Resultfilenom.Result
					let k = f.Property<JToken>("filenom_code").ToString().Split(new char[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Count()
					select new { file = f, klength = k }).OrderByDescending(f => f.klength).ElementAt(0).file;
				else filenom = Resultfilenom.Result.FirstOrDefault();
			}

			var ftsc = new FloatyThatServiceClient();

			// Unlike GetLinks, a null or empty filenom_code also yields null here.
			if (!string.IsNullOrEmpty(filenom?.filenom_code) && (filenom.fileNomDocKind == "С" || filenom.fileNomDocKind == "Г"))
				return await ftsc.DraftInfoRQAsync(rcIsn, filenom.filenom_draft_delo_isn.Value);
			return null;
		}
	}
}
