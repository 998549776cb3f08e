/*
 * Tests for gdi/tsspan.aspx on the NET site: the blank form, loading annotations by path or by
 * URL, saving annotations sent in several fields, and burning redactions into a TIFF. Each test
 * goes through the site helpers (Text, Get, Post, Make, Refused, Audit, Render), so it sees only
 * HTTP answers, files written under the site and audit lines. A path outside the document folder
 * must be refused, or must fail without changing any file.
 */
using Xunit;

[Collection("NET")]
public class AnnotationTests
{
    readonly Site site;
    /// <summary>
    /// The one box is on page 1 with pdf_params 0.1 0.9 0.5 0.6, and its jso starts with "red", so
    /// redaction burns it. On a 200 x 300 page: x = 0.1*200 = 20, y = (1-0.9)*300 = 30, width =
    /// (0.5-0.1)*200 = 80, height = (0.9-0.6)*300 = 90.
    /// </summary>
    const string Annotation = "<ts_annot><annot_page page='1'><annot><pdf_params>0.1 0.9 0.5 0.6</pdf_params>"
        + "<jso>redaction</jso></annot></annot_page></ts_annot>";

    public AnnotationTests(NetSite site) => this.site = site;

    [Fact]
    public void WithoutValuesTheFormIsAnswered()
    {
        // With no values the page answers its HTML form. Each field is matched with a space after
        // its name, so a longer name such as annots1 cannot stand in for annots.
        string form = site.Text("gdi/tsspan.aspx");
        foreach (string name in new[] { "anfile", "FN", "annots", "red_tiff", "red_ann", "red_arch", "an_save" })
            Assert.Contains($"NAME={name} ", form);
        Assert.Contains("<script src=messages.js?", form);
        Assert.Contains("function tsMessage(code, a, b)", site.Text("gdi/messages.js"));
    }

    [Fact]
    public void LoadByPathAndUrl()
    {
        string path = site.Make("load.xml", Annotation);
        // an_path answers the file's text unchanged, as text/xml. A missing file gives an empty
        // ts_annot element, not an error.
        var response = site.Get("gdi/tsspan.aspx?an_path=" + path);
        Assert.Equal("text/xml", response.Content.Headers.ContentType.MediaType);
        Assert.Equal(Annotation, response.Content.ReadAsStringAsync().Result);
        Assert.Contains("<ts_annot>\n</ts_annot>", site.Text("gdi/tsspan.aspx?an_path=/nowhere/x.xml"));

        File.WriteAllText(Path.Combine(site.Dir, "load.xml"), Annotation);
        // For a file of the site, an_url is answered with a redirect to that URL, so the test
        // reads the Location header. A missing file still gives the empty element.
        Assert.Equal("/load.xml", site.Get("gdi/tsspan.aspx?an_url=/load.xml").Headers.Location.OriginalString);
        // by path, only from the document folder
        Assert.True(site.Refused($"gdi/tsspan.aspx?an_path={site.Dir}/load.xml"));
        Assert.Contains("<ts_annot>\n</ts_annot>", site.Text("gdi/tsspan.aspx?an_url=/none.xml"));
        // Audit lines hold time, session, action and FN separated by tabs, so the action is
        // matched between tabs.
        Assert.Contains("\tGETANNOTATIONS\t", site.Audit());
    }

    [Fact]
    public void SaveJoinsTheParts()
    {
        string path = Path.Combine(site.Files, "saved.xml");
        string answer = site.Post("gdi/tsspan.aspx", ("an_save", "1"), ("anfile", path),
            ("annots", "<ts_annot>caf\\u00e9"), ("annots1", " two"), ("annots2", " three</ts_annot>"));
        Assert.Contains("tsMessage(2001,", answer);
        Assert.Equal("<ts_annot>caf\u00e9 two three</ts_annot>", File.ReadAllText(path, System.Text.Encoding.Latin1));
        Assert.Contains("\tSAVEANNOTATIONS\t", site.Audit());

        answer = site.Post("gdi/tsspan.aspx", ("an_save", "1"), ("anfile", "/nowhere/x.xml"), ("annots", "<a/>"));
        // A folder that does not exist gives message 1014, with the path as a quoted JavaScript
        // argument.
        Assert.Contains("tsMessage(1014,\"/nowhere/x.xml\",", answer);
        answer = site.Post("gdi/tsspan.aspx", ("an_save", "1"), ("anfile", $"{site.Files}/nowhere/say \"hi\".xml"), ("annots", "<a/>"));
        // Double quotes in the path are escaped with backslashes inside that quoted argument.
        Assert.Contains($"tsMessage(1014,\"{site.Files}/nowhere/say \\\"hi\\\".xml\",", answer);
        // outside the document folder
        answer = site.Post("gdi/tsspan.aspx", ("an_save", "1"), ("anfile", $"{site.Dir}/saved.xml"), ("annots", "<a/>"));
        // A save outside the document folder gets the same message and writes no file.
        Assert.Contains($"tsMessage(1014,\"{site.Dir}/saved.xml\",", answer);
        Assert.False(File.Exists($"{site.Dir}/saved.xml"));
    }

    [Fact]
    public void RedactionBurnsABoxAndArchivesTheOriginal()
    {
        // The file name holds an ampersand, so the answer, which echoes red_tiff as HTML, must
        // show it as &amp;.
        string tiff = Path.Combine(site.Files, "R&D.tif"), archive = Directory.CreateDirectory(Path.Combine(site.Files, "archive")).FullName;
        File.Copy(Site.Data("g4.tif"), tiff, true);
        string answer = site.Post("gdi/tsspan.aspx", ("an_save", "REDACT"), ("red_tiff", tiff),
            ("red_ann", site.Make("red.xml", Annotation)), ("red_arch", archive));
        Assert.Contains("tsMessage(1021,", answer);
        Assert.Contains($"RED_TIFF={site.Files}/R&amp;D.tif<BR>", answer);
        // The archive folder then holds exactly one file, byte for byte the TIFF as it was before
        // redaction.
        Assert.Equal(File.ReadAllBytes(Site.Data("g4.tif")), File.ReadAllBytes(Directory.GetFiles(archive).Single()));

        // the box: x from 20 to 100, y from 30 to 120 of the 200 x 300 page; g4.tif is white there but
        // for its black block (40-160, 40-100)
        var page = site.Render(tiff);
        // (25,35) and (30,110) are inside the box but outside the block, so only the burn can make
        // them black. (110,110) is right of the box's edge at x 100 and below the block's edge at
        // y 100, so it stays white.
        Assert.True(page.Has(25, 35, 26, 36, (0, 0, 0)));
        Assert.True(page.Has(30, 110, 31, 111, (0, 0, 0)));
        Assert.True(page.Has(110, 110, 111, 111, (255, 255, 255)));

        answer = site.Post("gdi/tsspan.aspx", ("an_save", "REDACT"), ("red_tiff", "/nowhere/x.tif"),
            ("red_ann", site.Make("red.xml", Annotation)), ("red_arch", archive));
        // A target that cannot be written gives an alert instead of message 1021.
        Assert.Contains("alert(\"An error occurred during redaction.", answer);

        // a document, or an archive folder, outside the document folder
        string outside = Path.Combine(site.Dir, "red.tif");
        File.Copy(Site.Data("g4.tif"), outside, true);
        answer = site.Post("gdi/tsspan.aspx", ("an_save", "REDACT"), ("red_tiff", outside), ("red_ann", site.Make("red.xml", Annotation)), ("red_arch", archive));
        Assert.Contains("alert(\"An error occurred during redaction.", answer);
        // A document outside the document folder is left unchanged.
        Assert.Equal(File.ReadAllBytes(Site.Data("g4.tif")), File.ReadAllBytes(outside));
        answer = site.Post("gdi/tsspan.aspx", ("an_save", "REDACT"), ("red_tiff", tiff), ("red_ann", site.Make("red.xml", Annotation)), ("red_arch", site.Dir));
        Assert.Contains("alert(\"An error occurred during redaction.", answer);
        // An archive folder outside the document folder is refused, and the archive still holds
        // its one file.
        Assert.Single(Directory.GetFiles(archive));
    }
}
