/*
 * Tests for the handlers beside ImagePage.aspx: setcookie.aspx, a .tif URL that opens the framed
 * viewer with page links, and a .txt URL answered after an HTML heading.
 */
using System.Text.RegularExpressions;
using Xunit;

[Collection("NET")]
public class HandlerTests
{
    readonly Site site;

    public HandlerTests(NetSite site) => this.site = site;

    [Fact]
    public void SetCookieAnswersTheCookie()
    {
        // Each name and value is answered as a Set-Cookie with path=/.
        Assert.Contains("a=b; path=/", site.Get("tiffserver/setcookie.aspx?name=a&value=b").Headers.GetValues("Set-Cookie"));
        Assert.Contains("c=d; path=/", site.Get("tiffserver/setcookie.aspx?name=c&value=d").Headers.GetValues("Set-Cookie"));
        // the session's cookie is not the page's to set
        var session = site.Get("tiffserver/setcookie.aspx?name=ASP.NET_SessionId&value=x");
        // The header may be missing, so an empty list is checked in its place.
        Assert.DoesNotContain(session.Headers.TryGetValues("Set-Cookie", out var set) ? set : new string[0], c => c.StartsWith("ASP.NET_SessionId=x"));
    }

    [Fact]
    public void TiffUrlOpensTheViewer()
    {
        Directory.CreateDirectory(Path.Combine(site.Dir, "docs"));
        File.Copy(Site.Data("doc3.tif"), Path.Combine(site.Dir, "docs", "a.tif"), true);
        string frameset = site.Text("docs/a.tif");
        // The frameset points to the viewer, with the .tif's site path URL-encoded as at_url.
        string frame = Regex.Match(frameset, "<FRAME .*SRC=\"([^\"]+)\"").Groups[1].Value;
        Assert.Equal("/tiffserver/tiffserver.aspx?at_url=%2fdocs%2fa.tif", frame);

        string viewer = site.Text(frame.TrimStart('/'));
        // The img src is HTML-encoded in the page, so it is decoded before the request. Widths 200
        // and 240 are doc3's pages 1 and 2.
        string image = System.Net.WebUtility.HtmlDecode(Regex.Match(viewer, "<img src=\"([^\"]+)\"").Groups[1].Value);
        Assert.Equal(200, new Png(site.Bytes(image.TrimStart('/'))).Width);

        string next = System.Net.WebUtility.HtmlDecode(Regex.Match(viewer, "id=\"next\" href=\"([^\"]+)\"").Groups[1].Value);
        viewer = site.Text("tiffserver/" + next);
        image = System.Net.WebUtility.HtmlDecode(Regex.Match(viewer, "<img src=\"([^\"]+)\"").Groups[1].Value);
        Assert.Equal(240, new Png(site.Bytes(image.TrimStart('/'))).Width);
        // The viewer for the second page also offers a link back.
        Assert.Contains("id=\"previous\"", viewer);
    }

    [Fact]
    public void TextFileIsSentWhole()
    {
        Directory.CreateDirectory(Path.Combine(site.Dir, "notes"));
        // The answer is the heading followed by the whole file unchanged, about 25 KB over a
        // thousand lines.
        string text = string.Concat(Enumerable.Range(0, 1000).Select(i => $"line {i:D5} of the notes\n"));
        File.WriteAllText(Path.Combine(site.Dir, "notes", "x.txt"), text);
        Assert.Equal("<html><body><h2>File <i>/notes/x.txt</i></h2></body></html>" + text, site.Text("notes/x.txt"));
        // A missing file gives a heading ending in "not exists!".
        Assert.EndsWith("<i>/notes/none.txt</i> not exists!</h2></body></html>", site.Text("notes/none.txt"));
    }
}
