using System;
using System.Web;

namespace WelsavexTIFFServerAudit
{
    /// <summary>
    /// The audit log (temp/audit.log under the site): one line for each action a page takes.
    /// </summary>
    public class TIFFServerAudit
    {
        public static void logAction(string action)
        {
            HttpContext context = HttpContext.Current;
            WelsavexTIFFServer.WelsavexTIFFServer.appendToTemp("audit.log",
                DateTime.Now.ToString("s") + "\t" + context.Session.SessionID + "\t" + action + "\t" + context.Request["FN"]);
        }
    }
}
