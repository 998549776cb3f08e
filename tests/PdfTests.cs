/*
 * Checks that tssppdf.aspx serves a PDF for text, PDF, TIFF, multidoc and JPEG inputs, judged by
 * page counts, page sizes and extracted text. TIFF, multidoc and JPEG requests are answered with a
 * redirect that the Pdf helper follows to tiffpilot.exe, while text is fetched in one request and
 * a PDF file comes back unchanged. All tests share the site of the "NET" collection, including its
 * audit log.
 */
using Xunit;

[Collection("NET")]
public class PdfTests
{
    readonly Site site;

    public PdfTests(NetSite site) => this.site = site;

    // follows tssppdf's redirect to tiffpilot.exe
    byte[] Pdf(string query)
    {
        var response = site.Get("tssppdf.aspx?" + query);
        Assert.Equal(302, (int)response.StatusCode);
        string location = response.Headers.Location.ToString();
        // The redirect must stay on the same site and pass the file on as FN.
        Assert.StartsWith(site.Client.BaseAddress + "tiffpilot.exe?FN=", location);
        response = site.Get(location);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        return response.Content.ReadAsByteArrayAsync().Result;
    }

    [Fact]
    public void TextBecomesPagesUpToTheEndMark()
    {
        // _P_ starts a new page and _E_ ends the text, so two pages result and the last line is
        // dropped.
        string text = site.Make("text.txt", "first page\nline two\n_P_\nsecond page\n_E_\nafter the end\n");
        byte[] pdf = site.Bytes("tssppdf.aspx?FN=" + text);
        string info = Site.PdfInfo(pdf);
        Assert.Contains("Pages:           2", info);
        Assert.Contains("(A4)", info);
        string path = site.Make("text.pdf", "");
        File.WriteAllBytes(path, pdf);
        string words = Site.Run("pdftotext", path, "-");
        Assert.Contains("line two", words);
        // pdftotext separates pages with a form feed, so this proves the second page starts here.
        Assert.Contains("\fsecond page", words);
        Assert.DoesNotContain("after the end", words);
    }

    [Fact]
    public void PdfIsSentAsItIs()
    {
        var response = site.Get("tssppdf.aspx?FN=" + site.Doc("doc2.pdf"));
        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        Assert.Equal(File.ReadAllBytes(Site.Data("doc2.pdf")), response.Content.ReadAsByteArrayAsync().Result);
        // The same file named by its data path instead of through site.Doc must be refused.
        Assert.True(site.Refused("tssppdf.aspx?FN=" + Site.Data("doc2.pdf")));
    }

    [Fact]
    public void TiffGoesThroughTiffpilot()
    {
        string doc3 = site.Doc("doc3.tif");
        Assert.Contains("Pages:           3", Site.PdfInfo(Pdf("FN=" + doc3)));
        // PN=2 asks for page 2 alone; with -f 1 -l 1 the report gives that page's size.
        string page2 = Site.PdfInfo(Pdf($"FN={doc3}&PN=2"), "-f", "1", "-l", "1");
        Assert.Contains("Pages:           1", page2);
        Assert.Contains("57.6 x 72 pts", page2);

        // SPDF=1 is answered directly as a save.pdf attachment instead of a redirect.
        var saved = site.Get($"tssppdf.aspx?FN={doc3}&SPDF=1");
        Assert.Equal(("attachment", "save.pdf"), (saved.Content.Headers.ContentDisposition.DispositionType, saved.Content.Headers.ContentDisposition.FileName));
        Assert.Contains("Pages:           3", Site.PdfInfo(saved.Content.ReadAsByteArrayAsync().Result));

        Assert.Equal(302, (int)site.Get($"tssppdf.aspx?FN={doc3}&PS=1").StatusCode);
        // Each of the three requests above must leave its own tab-separated audit entry.
        string audit = site.Audit();
        Assert.Contains($"\tPDF\t{doc3}", audit);
        Assert.Contains($"\tSAVEPDF\t{doc3}", audit);
        Assert.Contains($"\tPRINT\t{doc3}", audit);
    }

    [Fact]
    public void MultidocPdfIsOfTheDocumentAsked()
    {
        string multidoc = site.Make("pdf-multidoc.xml", "<ts_virtual_documents><ts_vdoc_type>multidoc</ts_vdoc_type>"
            + $"<ts_vdoc_path>{Site.Data("g4.tif")}</ts_vdoc_path><ts_vdoc_path>{Site.Data("doc3.tif")}</ts_vdoc_path></ts_virtual_documents>");
        // MD=2 selects the second path, doc3.tif with three pages, not g4.tif.
        Assert.Contains("Pages:           3", Site.PdfInfo(Pdf($"VD=1&MD=2&FN={multidoc}")));
    }

    [Fact]
    public void JpegPdfThroughNti()
    {
        string info = Site.PdfInfo(Pdf("NTI=Y&FN=" + site.Doc("photo.jpg")));
        Assert.Contains("Pages:           1", info);
        Assert.Contains("150 x 225 pts", info);
    }
}
