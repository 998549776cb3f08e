using System;
using System.Web;
using System.Web.Configuration;

/// <summary>
/// Gives each new session the site's session values: the appSettings of web.config.
/// </summary>
public class Global : HttpApplication
{
    protected void Session_Start(object sender, EventArgs e)
    {
        foreach (string key in WebConfigurationManager.AppSettings)
        {
            Session[key] = WebConfigurationManager.AppSettings[key];
        }
    }
}
