/*
 * Tests for ImagePage.aspx on the NET site, driven by query keys: FN, PN, WI/HI, RO, IN, SV, PC,
 * SS, VD/MD, AR, LI and LW. Each answer is read as a PNG, or saved and drawn with site.Render, and
 * checked by its size and by the colour of small areas. Folder() copies three PNG pages into one
 * folder, so a folder can be used as a document and inside virtual documents.
 */
using Xunit;

// doc3.tif: three LZW pages, 200, 240 and 280 px wide and 300 high, a blue band 60 px high on top
[Collection("NET")]
public class ImagePageTests
{
    readonly Site site;
    readonly string Doc3;

    public ImagePageTests(NetSite site)
    {
        this.site = site;
        // The document's path is escaped once here so that it can be used as the FN value.
        Doc3 = Uri.EscapeDataString(site.Doc("doc3.tif"));
    }

    [Fact]
    public void PageImageIsSizedTurnedInvertedAndStamped()
    {
        var page = new Png(site.Bytes($"ImagePage.aspx?FN={Doc3}&PN=2&WI=300"));
        // Page 2 is 240 x 300, so at WI=300 it is 300*300/240 = 375 high. The 60 px blue band
        // scales to 75 px, so (150,10) is blue.
        Assert.Equal((300, 375), (page.Width, page.Height));
        Assert.True(page.Has(150, 10, 151, 11, (0, 0, 255)));

        var turned = new Png(site.Bytes($"ImagePage.aspx?FN={Doc3}&PN=2&WI=300&RO=90"));
        // RO=90 turns the page, swapping its width and height.
        Assert.Equal((375, 300), (turned.Width, turned.Height));

        var inverted = new Png(site.Bytes($"ImagePage.aspx?FN={Doc3}&PN=2&WI=300&IN=1"));
        // IN=1 draws each channel c as 255 - c, so blue (0,0,255) becomes (255,255,0).
        Assert.True(inverted.Has(150, 10, 151, 11, (255, 255, 0)));

        var stamped = new Png(site.Bytes($"ImagePage.aspx?FN={Doc3}&PN=2&WI=300&SV=APPROVED"));
        // SV draws red text at the top left. The same area of the unstamped page has no red, so
        // the red comes from the stamp.
        Assert.True(stamped.Has(0, 0, 150, 40, (255, 0, 0)));
        Assert.False(page.Has(0, 0, 150, 40, (255, 0, 0)));

        var response = site.Get($"ImagePage.aspx?FN={site.Files}/nowhere/x.tif");
        // A missing file is answered as text that names the path.
        Assert.StartsWith($"1003(281):{site.Files}/nowhere/x.tif does not exist.", response.Content.ReadAsStringAsync().Result);
        // a file outside the document folder
        Assert.True(site.Refused("ImagePage.aspx?FN=" + Site.Data("doc3.tif")));
    }

    [Fact]
    public void PageCountOfFileAndFolder()
    {
        // A folder adds isPNG=1. A missing folder and an empty folder both count 0 pages.
        Assert.Equal("afPageCount=3;isJPEGTIFF=0;", site.Text($"ImagePage.aspx?FN={Doc3}&PC=Y"));
        Assert.Equal("afPageCount=3;isJPEGTIFF=0;isPNG=1;", site.Text($"ImagePage.aspx?FN={Folder()}&PC=Y"));
        Assert.Equal("afPageCount=0;isJPEGTIFF=0;", site.Text($"ImagePage.aspx?FN={site.Files}/nowhere&PC=Y"));
        Assert.Equal("afPageCount=0;isJPEGTIFF=0;", site.Text($"ImagePage.aspx?FN={Directory.CreateDirectory(Path.Combine(site.Files, "empty")).FullName}&PC=Y"));
    }

    [Fact]
    public void ThumbnailIsOfThePageAsked()
    {
        var thumbnail = new Png(site.Bytes($"ImagePage.aspx?FN={Doc3}&SS=-2"));
        // SS=-2 is page 2, 240 x 300, at the thumbnail width 100: 100*300/240 = 125. SS=-3 with
        // HI=150 is page 3, 280 x 300: 280*150/300 = 140.
        Assert.Equal((100, 125), (thumbnail.Width, thumbnail.Height));
        var fitted = new Png(site.Bytes($"ImagePage.aspx?FN={Doc3}&SS=-3&HI=150"));
        Assert.Equal((140, 150), (fitted.Width, fitted.Height));
    }

    [Fact]
    public void FolderPageIsItsFile()
    {
        // the second file as the folder lists them; p1.png, p2.png and p3.png are 200, 240 and 280 px wide
        string second = Directory.GetFiles(Folder())[1];
        var page = new Png(site.Bytes($"ImagePage.aspx?FN={Folder()}&PN=2"));
        // second[^5] is the digit before ".png", and 160 + 40*n gives 200, 240 or 280, so the
        // check holds whatever order the folder lists its files in.
        Assert.Equal(160 + 40 * (second[^5] - '0'), page.Width);
    }

    [Fact]
    public void VirtualDocuments()
    {
        string pages = Site.Data("p1.png"), doc3 = Site.Data("doc3.tif");
        string multifile = site.Make("multifile.xml", "<ts_virtual_documents><ts_vdoc_type>multifile</ts_vdoc_type>"
            + $"<ts_vdoc_path>{doc3}</ts_vdoc_path><ts_vdoc_path>{Site.Data("p3.png")}</ts_vdoc_path></ts_virtual_documents>");
        // Each multifile path gives its first page: two pages, doc3's page 1 (200) and p3.png
        // (280).
        Assert.Equal("afPageCount=2;isJPEGTIFF=0;", site.Text($"ImagePage.aspx?VD=1&FN={multifile}&PC=Y"));
        Assert.Equal(280, new Png(site.Bytes($"ImagePage.aspx?VD=1&FN={multifile}&PN=2")).Width);
        Assert.Equal(200, new Png(site.Bytes($"ImagePage.aspx?VD=1&FN={multifile}&PN=1")).Width);

        // a ts_vdoc_url is a URL of the site
        File.Copy(doc3, Path.Combine(site.Dir, "vd.tif"), true);
        string multidoc = site.Make("multidoc.xml", "<ts_virtual_documents><ts_vdoc_type>multidoc</ts_vdoc_type>"
            + $"<ts_vdoc_path>{pages}</ts_vdoc_path><ts_vdoc_url>/vd.tif</ts_vdoc_url></ts_virtual_documents>");
        // MD=2 picks the second document, the site URL /vd.tif; its page 2 is 240 wide and it has
        // 3 pages.
        Assert.Equal(240, new Png(site.Bytes($"ImagePage.aspx?VD=1&FN={multidoc}&MD=2&PN=2")).Width);
        Assert.Equal("afPageCount=3;isJPEGTIFF=0;", site.Text($"ImagePage.aspx?VD=1&FN={multidoc}&MD=2&PC=Y"));

        string directory = site.Make("directory.xml", "<ts_virtual_documents><ts_vdoc_type>directory</ts_vdoc_type>"
            + $"<ts_vdoc_path>{Folder()}</ts_vdoc_path></ts_virtual_documents>");
        // A directory document has the folder's three files as its pages.
        Assert.Equal("afPageCount=3;isJPEGTIFF=0;", site.Text($"ImagePage.aspx?VD=1&FN={directory}&PC=Y"));

        // Without ts_vdoc_type the single path is the document, so PN=3 is doc3's page 3.
        string file = site.Make("file.xml", $"<ts_virtual_documents><ts_vdoc_path>{doc3}</ts_vdoc_path></ts_virtual_documents>");
        Assert.Equal(280, new Png(site.Bytes($"ImagePage.aspx?VD=1&FN={file}&PN=3")).Width);

        string broken = site.Make("broken.xml", "<ts_virtual_documents><ts_vdoc_type>file");
        // Broken XML and a definition outside the document folder both give an answer starting
        // 1001/108.
        Assert.StartsWith("1001/108:", site.Text($"ImagePage.aspx?VD=1&FN={broken}"));
        // the same document outside the document folder
        File.Copy(file, Path.Combine(site.Dir, "file.xml"), true);
        Assert.StartsWith("1001/108:", site.Text($"ImagePage.aspx?VD=1&FN={site.Dir}/file.xml&PN=3"));
    }

    [Fact]
    public void CompressionDecidesTheRenderer()
    {
        string deflate = site.Doc("deflate.tif");
        // A TIFF whose compression is 8, as getCompression reads it, is refused with a message
        // naming it. The G4 file renders, black inside its block (40-160, 40-100) and white at
        // (5,5).
        Assert.Equal($"1004/469: Unsupported Compression Type(8) - {deflate}", site.Text($"ImagePage.aspx?FN={deflate}"));
        var g4 = site.Render(site.Doc("g4.tif"));
        Assert.True(g4.Has(100, 70, 101, 71, (0, 0, 0)));
        Assert.True(g4.Has(5, 5, 6, 6, (255, 255, 255)));
    }

    [Fact]
    public void LicenceAndLogWrite()
    {
        string licence = site.Text("ImagePage.aspx?LI=1");
        // LI=1 answers the licence text, and LW=1 writes a test line to temp/tiffserver.log and
        // answers the log's path.
        Assert.StartsWith("Product and License Information :<BR>WelsavexTIFFServer", licence);
        Assert.Contains("unlicensed evaluation copy", licence);

        string log = Path.Combine(site.Dir, "temp", "tiffserver.log");
        Assert.Equal("Log Write Test OK :" + log, site.Text("ImagePage.aspx?LW=1"));
        Assert.Contains(":Log Write Test", File.ReadAllText(log));
    }

    [Fact]
    public void PdfPagesThroughPdf2Image()
    {
        string pdf = site.Doc("doc2.pdf");
        // each count closes the document it opened: the library holds five at a time
        for (int i = 0; i < 6; i++)
            Assert.Equal("afPageCount=2;isJPEGTIFF=0;", site.Text($"ImagePage.aspx?AR=1&PC=Y&FN={pdf}"));
        // A PDF that does not exist answers a text failure instead of a page count.
        Assert.Equal("oakBegin Failed:-2", site.Text($"ImagePage.aspx?AR=1&PC=Y&FN={site.Files}/nowhere/x.pdf"));
        Assert.True(site.Refused("ImagePage.aspx?AR=1&PC=Y&FN=" + Site.Data("doc2.pdf")));

        // page 2 is 240 x 300 (120 x 150 at 150 DPI): a GIF with the evaluation watermark in black over the blue band
        string gif = Path.Combine(site.Files, "page.gif");
        // The GIF answer is saved to a file and then drawn through site.Render.
        File.WriteAllBytes(gif, site.Bytes($"ImagePage.aspx?AR=1&FN={pdf}&PN=2&WI=400"));
        var page = site.Render(gif);
        Assert.Equal((400, 499), (page.Width, page.Height));
        Assert.True(page.Has(300, 20, 301, 21, (0, 0, 255)));
        Assert.True(page.Has(2, 15, 200, 35, (0, 0, 0)));

        File.WriteAllBytes(gif, site.Bytes($"ImagePage.aspx?AR=1&FN={pdf}&PN=2&WI=400&RO=90"));
        var turned = site.Render(gif);
        Assert.Equal((499, 400), (turned.Width, turned.Height));

        // without WI and HI, the page at its own size (150 DPI)
        File.WriteAllBytes(gif, site.Bytes($"ImagePage.aspx?AR=1&FN={pdf}&PN=2"));
        var own = site.Render(gif);
        Assert.Equal((120, 150), (own.Width, own.Height));
    }

    string Folder()
    {
        // The copies overwrite, so each call gives the same folder with the same three pages.
        string folder = Path.Combine(site.Files, "pages");
        Directory.CreateDirectory(folder);
        foreach (string name in new[] { "p1.png", "p2.png", "p3.png" })
            File.Copy(Site.Data(name), Path.Combine(folder, name), true);
        return folder;
    }
}
