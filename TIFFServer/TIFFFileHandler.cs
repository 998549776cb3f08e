using System.Web;
using System.IO;

namespace TIFFServer
{
    public class TIFFFileHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext ctx)
        {
            // The requested path is URL-encoded into the at_url query parameter, so the
            // tiffserver.aspx page receives the original path.
            string src = "/tiffserver/tiffserver.aspx?at_url=" + HttpUtility.UrlEncode(ctx.Request.Path.ToString());
            // Replies with a borderless one-frame frameset that loads that page,
            // attribute-encoding the URL to fit the quoted SRC.
            ctx.Response.Write("<FRAMESET ROWS=* FRAMEBORDER=0 BORDER=0><FRAME FRAMEBORDER=0 BORDER=0 SCROLLING=NO NAME=tiffserver SRC=\"" + HttpUtility.HtmlAttributeEncode(src) + "\"></FRAMESET>");
        }

        public bool IsReusable
        {
            // ASP.NET may reuse one instance because the handler keeps no fields.
            get { return true; }
        }
    }
}
