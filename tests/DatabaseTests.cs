/*
 * Tests for the DB site, where FN is a row's doc_id. Insert puts doc3.tif into a row and returns
 * the id escaped for a query string. The tests check page images, page count and thumbnail of a
 * row, annotations kept in the row, and a PDF made from it twice.
 */
using Xunit;

// ts_backend DB: the documents and annotations are rows of the stand-in's tiffserver_docs_table.
[Collection("DB")]
public class DatabaseTests
{
    readonly DbSite site;

    public DatabaseTests(DbSite site) => this.site = site;

    string Insert(string id)
    {
        // INSERT OR REPLACE lets a test run again with the same id without failing on a duplicate
        // key.
        site.Sql("INSERT OR REPLACE INTO tiffserver_docs_table (doc_id, doc_contents) VALUES (?, ?)", id, "@file:" + Site.Data("doc3.tif"));
        return Uri.EscapeDataString(id);
    }

    [Fact]
    public void PageCountAndThumbnailOfARow()
    {
        // The id holds a quote and a space, so it travels as a query parameter and is escaped in
        // the URL.
        string id = Insert("it's doc");
        var page = new Png(site.Bytes($"ImagePage.aspx?FN={id}&PN=2&WI=300"));
        // Page 2 is 240 x 300; at WI=300 the height is 300*300/240 = 375.
        Assert.Equal((300, 375), (page.Width, page.Height));
        Assert.Equal("afPageCount=3;isJPEGTIFF=0;", site.Text($"ImagePage.aspx?FN={id}&PC=Y"));
        var thumbnail = new Png(site.Bytes($"ImagePage.aspx?FN={id}&SS=-1"));
        // SS=-1 is page 1, 200 x 300, drawn at the thumbnail width 100, so 100*300/200 = 150 high.
        Assert.Equal((100, 150), (thumbnail.Width, thumbnail.Height));
    }

    [Fact]
    public void AnnotationsAreUpdatedAndInserted()
    {
        string id = Insert("annotated");
        var response = site.Get($"gdi/tsspan.aspx?FN={id}&an_url=x");
        Assert.Equal("text/xml", response.Content.Headers.ContentType.MediaType);
        // A row that has no annotations yet answers an empty ts_annot element.
        Assert.Equal("<ts_annot></ts_annot>", response.Content.ReadAsStringAsync().Result);

        // The text is over 5000 characters and comes in annots and annots1, which must be joined
        // in order, é included.
        string first = "<ts_annot>" + new string('x', 5000), second = "\u00e9</ts_annot>";
        Assert.Contains("tsMessage(2001,", site.Post("gdi/tsspan.aspx", ("an_save", "1"), ("FN", "annotated"), ("annots", first), ("annots1", second)));
        Assert.Equal(first + second, site.Text($"gdi/tsspan.aspx?FN={id}&an_url=x"));

        site.Post("gdi/tsspan.aspx", ("an_save", "1"), ("FN", "new row"), ("annots", "<ts_annot/>"));
        // Saving for an id with no row inserts a new one whose doc_contents is null.
        Assert.Equal("[('new row', None, '<ts_annot/>')]\n", site.Sql("SELECT * FROM tiffserver_docs_table WHERE doc_id = ?", "new row"));
    }

    [Fact]
    public void PdfOfARow()
    {
        string id = Insert("pdf row");
        // The second pass asks for the same row again. tssppdf.aspx answers a redirect, and the
        // test follows it to the PDF.
        for (int i = 0; i < 2; i++)
        {
            var response = site.Get($"tssppdf.aspx?FN={id}");
            response = site.Get(response.Headers.Location.ToString());
            Assert.Contains("Pages:           3", Site.PdfInfo(response.Content.ReadAsByteArrayAsync().Result));
        }
    }
}
