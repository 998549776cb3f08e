/*
 * Answers three kinds of request, chosen by which of an_url, an_path and an_save are present. If
 * none is present, it writes a hidden form that posts back to this page. An an_save of REDACT
 * copies a TIFF and passes the copy to the redactor. Any other request loads or saves annotations.
 * The session's ts_backend value picks the store: ".NET" and "CGI" use files, and "DB" uses a SQL
 * table. The table, column and key names come from session values and are joined into the SQL text
 * that Page_Load builds and hands to the DB methods. Most load paths clear the buffered output and
 * end the response, so only annotation XML reaches the client.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using WelsavexTIFFServerAudit;
using SolraTro;
using WelsavexRedact;
using iTextSharp.text;

using System.Web.Hosting;
using QualaRix;
using System.Xml.Serialization;
using System.Data.OleDb;
using iTextSharp.text.pdf;

namespace gdi
{
	public class tsspan : System.Web.UI.Page
	{

		/// <summary>
		/// Holds the text that a save writes. It is the annots form field followed by annots1,
		/// annots2 and so on, joined in order.
		/// </summary>
		string 		annots;

		private string	saveAnnotationsMessage	=	"";

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Buffering lets the load methods call Response.Clear and discard the messages.js tag
			// written below, so their XML is not prefixed by it.
			Response.Buffer 		= true;
			string an_save 			= Request["an_save"];
			string an_url			= Request["an_url"];
			string an_path			= Request["an_path"];
			string red_tiff			= Request["red_tiff"];
			string red_ann			= Request["red_ann"];
			string red_arch			= Request["red_arch"];


			// Prefixing "" turns a missing session value into an empty string instead of null, so
			// the backend comparisons below fall through instead of failing.
			string  net_backend 		= "" + Session["ts_net_backend"];
			string  backend			= "" + Session["ts_backend"];
			string  annotation_column	= "" + Session["ts_annotation_column"];
			string  annotation_table	= "" + Session["ts_annotation_table"];
			string  annotation_table_key		= "" + Session["ts_annotation_table_key"];
			string  CString			= "" + Session["ts_cstring"];
			string 	query			= "";
			string	insert			= "";
			string	update			= "";
			string	where			= "";
			// The tick count gives the messages.js URL a new query string on each request, so a
			// cached copy is not reused.
			string	packet			= System.DateTime.Now.Ticks.ToString();

			// Every load or save request is audited here, before any branching. REDACT is logged
			// as a save because an_save is set.
			if ((an_url != null || an_path != null) || an_save != null)
			{
				if (an_save == null)
				{
					TIFFServerAudit.logAction("GETANNOTATIONS");
				}
				else
				{
					TIFFServerAudit.logAction("SAVEANNOTATIONS");
				}
			}


			// All four fragments share the @fn placeholder, which each DB method binds to FN. With
			// table t, column c and key k, the query reads " SELECT c FROM t WHERE k=@fn".
			query 	= query 	+ " SELECT " + annotation_column + " FROM " + annotation_table;
			query 	= query 	+ " WHERE "  + annotation_table_key  + "=@fn";

			update 	= update 	+ " UPDATE " + annotation_table + " SET " + annotation_column;

			// The insert gives a new row an empty annotation, so the update that follows always
			// has a row to change.
			insert 	= insert 	+ " INSERT INTO  " + annotation_table + "(" + annotation_table_key + ",";
			insert 	= insert 	+ annotation_column + ") VALUES (@fn,'')";

			where 	= where 	+ " WHERE " + annotation_table_key + "=@fn";

			// Written before any branch, so it precedes the form and the script calls on the
			// REDACT and save paths.
			Response.Write("<script src=messages.js?" + packet + "></script>");

			// REDACT is tested first, so the red_ values are used whatever an_url or an_path hold.
			if (an_save == "REDACT")
			{
				burnRedaction(red_tiff, red_ann, red_arch);
				Response.Write("<SCRIPT>tsMessage(1021,\"\",\"\");</SCRIPT>");
			}
			else if (an_url == null && an_path == null && an_save == null)
			{
				// Only anfile and an_save have fixed values, anfile.xml and an_save. Posting this
				// form unchanged therefore takes the save path, because an_save is then not null.
				string h;
				h = "";
				h += "<FORM ID=anform METHOD=post  action=tsspan.aspx>";
				h += "<INPUT TYPE=HIDDEN NAME=anfile VALUE=anfile.xml ID=\"anfile\">";
				h += "<INPUT TYPE=HIDDEN NAME=FN VALUE= ID=\"FN\">";
				h += "<INPUT TYPE=HIDDEN NAME=annots ID=\"annots\">";
				h += "<INPUT TYPE=HIDDEN NAME=red_tiff ID=\"red_tiff\">";
				h += "<INPUT TYPE=HIDDEN NAME=red_ann ID=\"red_ann\">";
				h += "<INPUT TYPE=HIDDEN NAME=red_arch ID=\"red_arch\">";
				h += "<INPUT TYPE=HIDDEN NAME=an_save VALUE=an_save ID=\"an_save\"></FORM>";
				System.Web.HttpContext.Current.Response.Write(h);
			}
			else
			{
				// load and save annotation

				if (an_save == null)
				{
					// Load Annotations 
					if (backend == ".NET" || backend == "CGI")
					{
						// If backend is none of ".NET", "CGI" or "DB", nothing is written beyond
						// the script tag.
						loadAnnotationsFromFile();
					}
					else if (backend == "DB")
					{
						loadAnnotationsFromDB(CString, query);
					}
				}
				else
				{
					// Save Annotations 
					if (backend == ".NET" || backend == "CGI")
					{
						saveAnnotationsToFile();
					}
					else if (backend == "DB")
					{
						saveAnnotationsToDB(CString, query, insert, update, where);
					}
				}
			}

		}

		/// <summary>
		/// Echoes the three inputs HTML-encoded. It then builds the target path: under
		/// temp/&lt;session id&gt; beside the page when red_arch is empty (creating the folder if
		/// needed), otherwise in red_arch's doc path. The name is the tick count prefixed to
		/// red_tiff's file name, so ticks 638000 with a/b/doc.tif give 638000doc.tif, and repeated
		/// redactions get distinct names. The source is copied there, overwriting allowed, and the
		/// redactor receives red_tiff, red_ann and that copy's path.
		/// </summary>
		public void burnRedaction(string red_tiff, string red_ann, string red_arch)
		{
			try
			{
				HttpContext.Current.Response.Write("RED_TIFF=" + HttpUtility.HtmlEncode(red_tiff) + "<BR>");
				HttpContext.Current.Response.Write("RED_ANN=" + HttpUtility.HtmlEncode(red_ann) + "<BR>");
				HttpContext.Current.Response.Write("RED_ARCH=" + HttpUtility.HtmlEncode(red_arch) + "<BR>");
				string		path;

				if (red_arch == "")
				{

					string realpath	= HttpContext.Current.Server.MapPath("."); 
					path = realpath + "/temp/" + HttpContext.Current.Session.SessionID.ToString();
					if (!System.IO.Directory.Exists(path))
					{
						System.IO.Directory.CreateDirectory(path);
					}
					path = path + "/" + (System.DateTime.Now.Ticks) + System.IO.Path.GetFileName(red_tiff);
				}
				else
				{
					path = WelsavexTIFFServer.WelsavexTIFFServer.docPath(red_arch) + "\\" + (System.DateTime.Now.Ticks) + System.IO.Path.GetFileName(red_tiff);
				}

				System.IO.File.Copy(WelsavexTIFFServer.WelsavexTIFFServer.docPath(red_tiff), path, true);
				WelsavexRedact.WelsavexRedact redactor = new WelsavexRedact.WelsavexRedact();
				redactor.redactTIFFFile(red_tiff, red_ann, path);
			}
			catch (Exception ex)
			{
				// The message loses quotes and line breaks, and its backslashes become slashes,
				// before JS encoding. Response.End stops the request, so Page_Load never writes
				// its own tsMessage after a failure.
				HttpContext.Current.Response.Write("<SCRIPT>alert(\"An error occurred during redaction.  The Error is : " + HttpUtility.JavaScriptStringEncode(ex.Message.Replace("\"", "").Replace("\\", "/").Replace("\n", "").Replace("\r", "")) + "\")</SCRIPT>");
				HttpContext.Current.Response.End();
			}
		}

		/// <summary>
		/// an_url takes precedence over an_path. When ts_net_backend is CUSTOM, the existence check
		/// is skipped and GetAnnotations supplies the XML. Otherwise an existing file is sent, by
		/// redirect for an_url or by WriteFile through docPath for an_path.
		/// </summary>
		public void loadAnnotationsFromFile()
		{
			if (Request["an_url"] != null)
			{
				if (Session["ts_net_backend"].ToString() == "CUSTOM" || System.IO.File.Exists(Server.MapPath(Request["an_url"]).ToString()))

				{
					if (Session["ts_net_backend"].ToString() == "CUSTOM")
					{
						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(SolraTro.SolraTro.GetAnnotations(Server.MapPath(Request["an_url"])));
					}
					else
					{
						Response.Clear();
						// Clear drops the buffered script tag before the client is sent to fetch
						// the annotation file itself.
						Response.Redirect(Request["an_url"].ToString());
					}
				}
				else
				{
					// A missing file is answered with an empty ts_annot root rather than an error.
					Response.Clear();
					Response.ContentType = "text/xml";
					Response.Write("<?xml version=\"1.0\" encoding=\"ISO8859-1\" ?>\n");
					Response.Write("<ts_annot>\n</ts_annot>");
					Response.End();
				}
			}
			else if (Request["an_path"] != null)
			{

				if (Session["ts_net_backend"].ToString() == "CUSTOM" || System.IO.File.Exists(Request["an_path"].ToString()))
				{

					if (Session["ts_net_backend"].ToString() == "CUSTOM")
					{
						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(SolraTro.SolraTro.GetAnnotations(WelsavexTIFFServer.WelsavexTIFFServer.docPath(Request["an_path"])));

						Response.End();
					}
					else
					{
						Response.Clear();
						Response.ContentType = "text/xml";
						Response.WriteFile(WelsavexTIFFServer.WelsavexTIFFServer.docPath(Request["an_path"]));
						Response.End();
					}
				}
				else
				{
					Response.Clear();
					Response.ContentType = "text/xml";
					Response.Write("<?xml version=\"1.0\" encoding=\"ISO8859-1\" ?>\n");
					Response.Write("<ts_annot>\n</ts_annot>");
					Response.End();
				}
			}
		}

		/// <summary>
		/// Does nothing without FN, and only an_url requests read the table, so a DB-backed an_path
		/// request gets only the script tag. The first column of the first row is sent as XML. A
		/// null column and a missing row both give an empty ts_annot element.
		/// </summary>
		public void loadAnnotationsFromDB(string CString, string Query)
		{
			if (Request["FN"] == null)
				return;
			if (Request["an_url"] != null)
			{
				System.Data.SqlClient.SqlConnection connection		= new SqlConnection(CString);
				System.Data.SqlClient.SqlCommand cmd			= new System.Data.SqlClient.SqlCommand(Query, connection);
				// Prefixing "" means FN is always bound as a string, never as a null value.
				cmd.Parameters.AddWithValue("@fn", "" + Request["FN"]);
				connection.Open();

				SqlDataReader reader		= cmd.ExecuteReader();
				Response.Clear();
				Response.ContentType		= "text/xml";

				if (reader.Read())
				{
					if (!reader.IsDBNull(0))
						HttpContext.Current.Response.Write(reader.GetString(0));
					else	
						HttpContext.Current.Response.Write("<ts_annot></ts_annot>");
				}
				else
				{
					HttpContext.Current.Response.Write("<ts_annot></ts_annot>");
				}
				reader.Close();
				connection.Close();
				// Response.End is reached only after the reader and connection are closed, since
				// nothing after it runs.
				Response.End();

			}
		}

		/// <summary>
		/// Writes the annotations to the database in two steps on one connection. The select checks
		/// for a row keyed by FN, the insert adds one if none exists, and the update then stores
		/// the joined text. The reader is closed before the next command, because a connection
		/// normally allows only one open reader.
		/// </summary>
		public void saveAnnotationsToDB(string CString, string Select, string Insert, string Update, string Where)
		{
			int i=0;
			annots							= Request.Form["annots"];
			// With i at 1, the loop reads annots1, annots2 and so on. For example, annots="ab",
			// annots1="cd" and an empty annots2 give "abcd". Fields after the first missing or
			// empty one are ignored.
			i++;

			System.Data.SqlClient.SqlConnection connection 		= new SqlConnection(CString);
			connection.Open();

			System.Data.SqlClient.SqlCommand cmd			= new System.Data.SqlClient.SqlCommand(Select, connection);
			cmd.Parameters.AddWithValue("@fn", "" + Request["FN"]);
			System.Data.SqlClient.SqlDataReader reader		= cmd.ExecuteReader();
			string 	updatesql;

			if (reader.Read() == false)
			{
				reader.Close();
				cmd					= new System.Data.SqlClient.SqlCommand(Insert, connection);
				cmd.Parameters.AddWithValue("@fn", "" + Request["FN"]);
				cmd.ExecuteNonQuery();
			}
			else
			{
				reader.Close();
			}
			// Rebuild messed up annotation stream.

			while (Request.Form["annots" + i] != "" && Request.Form["annots" + i] != null)
			{
				annots += Request.Form["annots" + i];
				i++;
			}

			// prepared statement against sql-injection
			updatesql 		= Update + "=@value " + Where;
			cmd 			= new System.Data.SqlClient.SqlCommand(updatesql, connection);
			cmd.Parameters.AddWithValue("@value", annots);
			cmd.Parameters.AddWithValue("@fn", "" + Request["FN"]);
			cmd.ExecuteNonQuery();

			connection.Close();
			// Unlike the file save, this path neither ends the response nor reloads the page.
			System.Web.HttpContext.Current.Response.Write("<SCRIPT>tsMessage(2001,\"\",\"\");</SCRIPT>");
		}
		/// <summary>
		/// The target comes from the anfile form field, anfile.xml in the generated form. With
		/// CUSTOM, SaveAnnotations' result chooses between two messages, the second of which also
		/// reloads the page. Otherwise, an open-or-create probe must succeed before the text is
		/// written.
		/// </summary>
		public void saveAnnotationsToFile()
		{
			int i = 0;

			// Only this first field is unescaped, so a literal backslash followed by n becomes a
			// newline. The continuation fields below are appended unchanged.
			annots			= Regex.Unescape(Request.Form["annots"].ToString());
			i++;


			while (Request.Form["annots" + i] != "" && Request.Form["annots" + i] != null)
			{
				annots += Request.Form["annots" + i];
				i++;
			}


			string 		an_file	= Request["anfile"].ToString();
			FileStream	fs	= null;

			if (Session["ts_net_backend"].ToString() == "CUSTOM")
			{
				bool success = SolraTro.SolraTro.SaveAnnotations(WelsavexTIFFServer.WelsavexTIFFServer.docPath(an_file), annots);
				if (success)
				{
					System.Web.HttpContext.Current.Response.Write("<SCRIPT>tsMessage(2001,\"\",\"\");</SCRIPT>");
				}
				else
				{
					System.Web.HttpContext.Current.Response.Write("<SCRIPT>tsMessage(1013,\"\",\"\");location='tsspan.aspx';</SCRIPT>");
				}

				Response.End();
			}
			else
			{
				try
				{
					// The probe creates the file if it is absent and checks write access before
					// any content is produced. On failure, the client gets the file name and a
					// reload, and Response.End stops the request.
					fs = new FileStream(WelsavexTIFFServer.WelsavexTIFFServer.docPath(an_file), FileMode.OpenOrCreate, FileAccess.Write);
					fs.Close();
				}
				catch (Exception e)
				{
					System.Web.HttpContext.Current.Response.Write("<SCRIPT>tsMessage(1014,\"" + HttpUtility.JavaScriptStringEncode(an_file.Replace("\\", "/")) + "\",\"\");location='tsspan.aspx';</SCRIPT>");
					System.Web.HttpContext.Current.Response.End();
				}
				fs 		= new FileStream(an_file, FileMode.Truncate, FileAccess.Write);
				// The text is stored as windows-1252 bytes, so characters outside that code page
				// are replaced when encoded.
				System.Text.Encoding enc = System.Text.Encoding.GetEncoding("windows-1252");
				StreamWriter 	w 	= new StreamWriter(fs, enc);

				w.Write(annots);
				w.Close();
				fs.Close();

				System.Web.HttpContext.Current.Response.Write("<SCRIPT>tsMessage(2001,\"\",\"\");location='tsspan.aspx';</SCRIPT>");
				Response.End();
			}
		}

		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}
	}
}
