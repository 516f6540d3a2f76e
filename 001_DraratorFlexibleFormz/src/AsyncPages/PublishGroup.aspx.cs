/*
 * Publishes each IQA document named in the comma-separated IQA request parameter as a group,
 * writing one progress line per document to the response. Page_Load hands the decoded list to a
 * background worker and then blocks on a reset event, which the worker sets once its loop has
 * tried every definition.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Asi.Business.Common;
using Asi.QueryBuilder;
using log4net;
using Asi;

namespace Drarator.FlexibleFormz.AsyncPages
{
	public class PublishGroup: Page
	{
		protected HtmlForm form1;

		private readonly BackgroundWorker groupUpdater = new BackgroundWorker();
		/// <summary>
		/// Starts unsignaled, and only the end of GroupUpdater_DoWork sets it.
		/// </summary>
		private readonly System.Threading.ManualResetEvent groupsUpdated = new System.Threading.ManualResetEvent(false);

		protected void Page_Load(object sender, EventArgs e)
		{
			var iqaDefinition = HttpUtility.UrlDecode(Request.Params["IQA"]);
			// With no IQA parameter, no worker starts and nothing is published or written.
			if (!string.IsNullOrEmpty(iqaDefinition))
			{
				groupUpdater.DoWork += GroupUpdater_DoWork;
				groupUpdater.RunWorkerAsync(iqaDefinition);
				// Mono does not hold an async page for the worker: wait, so its writes come before the page's markup.
				groupsUpdated.WaitOne();
			}
		}

		private void GroupUpdater_DoWork(object sender, DoWorkEventArgs e)
		{
			var log = AsiLogger.GetLogger("Beltalia.WebToolz");
			string definitionList = (string)e.Argument;
			// Split keeps empty entries, so "a,,b" yields three definitions; the empty middle one
			// still gets a progress line and a publish attempt.
			var definitions = definitionList.Split(',');
			foreach (var definition in definitions)
			{
				Response.Write("IQA Group Updater " + HttpUtility.HtmlEncode(definition) + "</br>");
				log.Info("IQA Group Updater " + definition);
				try
				{
					Document doc = DocumentController.Document(definition);
					var iqa = Query.NewQuery(doc);
					iqa.QueryManager.PublishAsGroup();
				}
				catch (Exception publishEx)
				{
					Response.Write(HttpUtility.HtmlEncode(string.Format("{0}, InnerMessage: {1}", publishEx.Message, publishEx.InnerException)));
					log.Error("IQA Group Updater " + definition, publishEx);
				}
			}
			groupsUpdated.Set();
		}
	}
}
