/*
 * Tests for the CUSTOM site, where documents and annotations exist only in the encoded .enc form
 * that Store writes. They check that pages render from that form, that DE=1 answers the decoded
 * bytes, that annotations go in and come back intact, and that a text file becomes a PDF on letter
 * pages.
 */
using Xunit;

// The custom store keeps each document as <name>.enc, every byte less 53.
[Collection("CUSTOM")]
public class CustomStoreTests
{
    readonly Site site;

    public CustomStoreTests(CustomSite site) => this.site = site;

    string Store(string name, byte[] plain)
    {
        string path = Path.Combine(site.Files, name);
        // The byte cast wraps values below 53 around. Only the .enc file is written, and the
        // returned path, without the suffix, is the name that requests use.
        File.WriteAllBytes(path + ".enc", plain.Select(b => (byte)(b - 53)).ToArray());
        return path;
    }

    [Fact]
    public void PageImageAndDecryptedBytes()
    {
        string doc = Store("doc.tif", File.ReadAllBytes(Site.Data("doc3.tif")));
        Assert.False(File.Exists(doc));
        // Page 3 of doc3.tif is 280 x 300, so fitting it to HI=150 gives a width of 280*150/300 =
        // 140.
        var page = new Png(site.Bytes($"ImagePage.aspx?FN={doc}&PN=3&HI=150"));
        Assert.Equal((140, 150), (page.Width, page.Height));

        byte[] pdf = File.ReadAllBytes(Site.Data("doc2.pdf"));
        // DE=1 answers the decoded document with the PDF content type, identical to the plain
        // bytes.
        var response = site.Get($"ImagePage.aspx?DE=1&FN={Store("doc.pdf", pdf)}");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        Assert.Equal(pdf, response.Content.ReadAsByteArrayAsync().Result);

        // a stored document outside the document folder
        File.Move(Store("outside.pdf", pdf) + ".enc", Path.Combine(site.Dir, "outside.pdf.enc"));
        Assert.True(site.Refused($"ImagePage.aspx?DE=1&FN={site.Dir}/outside.pdf"));
    }

    [Fact]
    public void AnnotationsAreSavedEncryptedAndLoadedBack()
    {
        string path = Path.Combine(site.Files, "doc_ann.xml");
        const string annotation = "<ts_annot><annot_page page='1'>'quoted' &amp; \"double\" caf\u00e9</annot_page></ts_annot>";
        Assert.Contains("tsMessage(2001,", site.Post("gdi/tsspan.aspx", ("an_save", "1"), ("anfile", path), ("annots", annotation)));
        // The save writes only the .enc file, and its text is not the plain annotation.
        Assert.False(File.Exists(path));
        Assert.NotEqual(annotation, File.ReadAllText(path + ".enc"));

        var response = site.Get("gdi/tsspan.aspx?an_path=" + path);
        Assert.Equal("text/xml", response.Content.Headers.ContentType.MediaType);
        Assert.Equal(annotation, response.Content.ReadAsStringAsync().Result);

        // Saving empty annots removes the .enc file; loading after that answers an empty ts_annot
        // element.
        site.Post("gdi/tsspan.aspx", ("an_save", "1"), ("anfile", path), ("annots", ""));
        Assert.False(File.Exists(path + ".enc"));
        Assert.Equal("<ts_annot></ts_annot>", site.Text("gdi/tsspan.aspx?an_path=" + path));
    }

    [Fact]
    public void TextPdfOnLetterPages()
    {
        // A line _P_ splits the text into pages, so two lines of text give a two-page PDF of 612 x
        // 792 points.
        string text = site.Make("letter.txt", "first page\n_P_\nsecond page\n");
        string info = Site.PdfInfo(site.Bytes("tssppdf.aspx?FN=" + text));
        Assert.Contains("Pages:           2", info);
        Assert.Contains("612 x 792 pts (letter)", info);
    }
}
