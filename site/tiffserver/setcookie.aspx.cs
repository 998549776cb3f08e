/*
 * Sets a response cookie from the request's name and value, unless the name matches the configured
 * session-state cookie.
 */
using System;
using System.Data.OleDb;
using System.Drawing.Imaging;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

using WelsavexRedact;
using WelsavexTIFFServerAudit;

namespace tiffserver
{
	public class setcookie : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Request's combined collection is used, so the query string, form or cookies can
			// supply both values.
			string NAME		= Request["name"];
			string VALUE 		= Request["value"];

			// the session's own cookie is the server's to set
			if (NAME != ((System.Web.Configuration.SessionStateSection)System.Web.Configuration.WebConfigurationManager.GetSection("system.web/sessionState")).CookieName)
				Response.Cookies[NAME].Value = VALUE;
		}
	}
}
