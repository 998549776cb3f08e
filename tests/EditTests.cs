/*
 * ts_edit.aspx takes a zone of page PS, given by ZSX, ZSY, ZEX and ZEY, and hands it to
 * SolraTro.SetZonedImage, which writes y.tif. The test checks that a document outside the document
 * folder is refused and writes nothing, and that an allowed one writes a zone of the size below.
 */
using Xunit;

[Collection("NET")]
public class EditTests
{
    readonly Site site;

    public EditTests(NetSite site) => this.site = site;

    [Fact]
    public void ZoneIsHandedToTheStore()
    {
        // SolraTro.SetZonedImage writes c:/temp/y.tif, relative to the server's current directory /
        File.Delete("/c:/temp/y.tif");
        Assert.True(site.Refused($"gdi/ts_edit.aspx?FN={Site.Data("doc3.tif")}&PS=2&ZSX=10&ZSY=20&ZEX=60&ZEY=70"));
        // After a refused request no zone file exists.
        Assert.False(File.Exists("/c:/temp/y.tif"));

        string answer = site.Text($"gdi/ts_edit.aspx?FN={site.Doc("doc3.tif")}&PS=2&ZSX=10&ZSY=20&ZEX=60&ZEY=70");
        Assert.Contains("parent.atf003.doCapZoneGrey();", answer);
        File.Copy("/c:/temp/y.tif", Path.Combine(site.Files, "y.tif"), true);
        var zone = site.Render(Path.Combine(site.Files, "y.tif"));
        Assert.Equal((120, 150), (zone.Width, zone.Height));
    }
}
