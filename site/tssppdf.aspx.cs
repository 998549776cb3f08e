/*
 * Turns a document request into a PDF response. Page_Load logs the action, loads storage and
 * rendering settings, and dispatches on the backend and request flags to one of the createPDFFrom*
 * routines. Those routines stage image and annotation data as fixed-name files in the t.tempDir
 * folder, taking it from a database blob, a custom stream, a URL or a virtual-document list, and
 * all of them funnel into createPDFFromFile. That method serves PDF and text files directly, can
 * burn redaction boxes into a temporary TIFF copy, and builds a handler URL carrying the request's
 * paging values. deliverPDF then redirects to that URL or streams its bytes back as a download,
 * and the routines end the request with Response.End.
 */
using System;
using System.Data;
using System.Collections;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.Data.SqlClient;
using WelsavexTIFFServer;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using SolraTro;
using QualaRix;
using System.Runtime.InteropServices;
using WelsavexTIFFServerAudit;
using System.Net;
using System.Xml;
using System.Text;
using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;
using Font = iTextSharp.text.Font;

/// <summary>
/// Methods read the configuration fields after Page_Load has filled them, and they share the staged
/// files in the temp folder, so each request overwrites the previous request's temp.tif and
/// temp.xml.
/// </summary>
public class TiffServerPdfPage : System.Web.UI.Page
{
    String ts_image_column = "";
    String ts_image_table = "";
    String ts_image_table_key = "";
    /// <summary>
    /// Only the session fallback in Page_Load sets this value, so when the settings name a backend,
    /// the CUSTOM stream branch is not taken.
    /// </summary>
    String ts_net_backend = "";
    /// <summary>
    /// Only the exact string "true" turns on redaction in createPDFFromFile.
    /// </summary>
    String ts_secure_redaction = "";
    /// <summary>
    /// ".NET" selects the file and stream branches and "DB" selects the database branch; an empty
    /// value after loading settings triggers the session fallback.
    /// </summary>
    String ts_backend = "";
    String ts_cstring = "";
    /// <summary>
    /// When the annotation table name is empty, Page_Load builds no annotation query and
    /// createPDFFromDB skips reading annotations.
    /// </summary>
    String ts_annotation_column = "";
    String ts_annotation_table = "";
    String ts_annotation_table_key = "";
    /// <summary>
    /// These text-rendering settings are used only by renderTextPDF and come only from the settings
    /// read, never from session: the font name, the font size, the page size and the marker lines
    /// that break pages or end the file.
    /// </summary>
    String ts_gen_font = "";
    float ts_gen_fontsize = 10;
    String ts_gen_pagesize = "";
    String ts_gen_pagesep = "";
    String ts_gen_fileend = "";
    /// <summary>
    /// Page_Load creates this before any other method runs; the methods below take tempDir and
    /// writeToTSLog from it.
    /// </summary>
    WelsavexTIFFServer.WelsavexTIFFServer t;


    /// <summary>
    /// The audit entry is written before settings are read, so it is logged even when rendering
    /// later fails. Each branch ends in a method that calls Response.End, which stops the request,
    /// so at most one rendering path completes.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        // Get Settings
        t = new WelsavexTIFFServer.WelsavexTIFFServer();
        // A non-empty VD sends the filesystem branch to createPDFFromVDoc instead of a plain file,
        // and NTI equal to "Y" runs createPDFFromNTI first.
        String VD = Request["VD"];
        String NTI = Request["NTI"];
        String MD = Request["MD"];

        /// LOG ACTIONS
        if (Request["PS"] != null && Request["PS"] != "undefined")
        {
            // A PS value that is present and not the literal text "undefined" counts as a print.
            // Otherwise SPDF=1 is logged as a save, and anything else as a plain PDF view.
            WelsavexTIFFServerAudit.TIFFServerAudit.logAction("PRINT");
        }
        else
        {
            if (Request["SPDF"] == "1")
            {
                // SAVE
                WelsavexTIFFServerAudit.TIFFServerAudit.logAction("SAVEPDF");
            }
            else
            {
                WelsavexTIFFServerAudit.TIFFServerAudit.logAction("PDF");
            }
        }

        // An exception here is swallowed. Fields read before the failure keep their new values and
        // the rest keep their defaults; if ts_backend was not read, it stays empty and the session
        // values below take over.
        try
        {
            ts_backend = tiffserver.Properties.Settings.Default.ts_backend;
            ts_secure_redaction = tiffserver.Properties.Settings.Default.ts_secure_redaction;
            ts_image_column = tiffserver.Properties.Settings.Default.ts_image_column;
            ts_image_table = tiffserver.Properties.Settings.Default.ts_image_table;
            ts_image_table_key = tiffserver.Properties.Settings.Default.ts_image_table_key;
            ts_cstring = tiffserver.Properties.Settings.Default.ts_cstring;
            ts_annotation_column = tiffserver.Properties.Settings.Default.ts_annotation_column;
            ts_annotation_table = tiffserver.Properties.Settings.Default.ts_annotation_table;
            ts_annotation_table_key = tiffserver.Properties.Settings.Default.ts_annotation_table_key;
            ts_gen_font = tiffserver.Properties.Settings.Default.ts_gen_font;
            ts_gen_fontsize = tiffserver.Properties.Settings.Default.ts_gen_fontsize;
            ts_gen_pagesize = tiffserver.Properties.Settings.Default.ts_gen_pagesize;
            ts_gen_pagesep = tiffserver.Properties.Settings.Default.ts_gen_pagesep;
            ts_gen_fileend = tiffserver.Properties.Settings.Default.ts_gen_fileend;
        }
        catch (Exception ex) { }

        // The "" prefix turns a missing session entry into an empty string rather than null, so
        // the string comparisons that follow never see null.
        if (ts_backend == "")
        {
            ts_image_column = "" + Session["ts_image_column"];
            ts_image_table = "" + Session["ts_image_table"];
            ts_image_table_key = "" + Session["ts_image_table_key"];
            ts_net_backend = "" + Session["ts_net_backend"];
            ts_secure_redaction = "" + Session["ts_secure_redaction"];
            ts_backend = "" + Session["ts_backend"];
            ts_cstring = "" + Session["ts_cstring"];
            ts_annotation_column = "" + Session["ts_annotation_column"];
            ts_annotation_table = "" + Session["ts_annotation_table"];
            ts_annotation_table_key = "" + Session["ts_annotation_table_key"];
        }

        // Missing FN, AN and RX become empty strings, so later equality checks and concatenations
        // behave the same as for blank values.
        String FN = "", AN = "", RX = "";
        if (Request["FN"] != null) FN = Request["FN"].ToString();
        if (Request["AN"] != null) AN = Request["AN"].ToString();
        if (Request["RX"] != null) RX = Request["RX"].ToString();

        //Backend deatils - DB, and .NET

        if (ts_backend == ".NET")
        {
            // FN is passed through docPath only when it is non-empty; the VDoc and DB paths read
            // the raw FN request value again instead of this mapped one.
            if (FN != "")
                FN = WelsavexTIFFServer.WelsavexTIFFServer.docPath(FN);
            // Both outcomes in createPDFFromNTI reach Response.End, so when it completes, the
            // CUSTOM or filesystem branch below does not run for the same request.
            if (NTI == "Y")
            {
                createPDFFromNTI(FN, AN, RX);
            }

            if (ts_net_backend == "CUSTOM")
            {
                createPDFFromCustomStream(FN, AN, RX);
            }
            else
            {
                // FOR NORMAL FILESYSTEM BACKEND

                if (VD == "" || VD == null) // NORMAL DOCUMENT
                {
                    createPDFFromFile(FN, AN, RX);
                }
                else // VIRTUAL DOCUMENT /VD=virtual
                {
                    createPDFFromVDoc(AN);
                }
            }
        }
        else if (ts_backend == "DB")
        {
            // FOR DB BACKEND

            String Query1 = "";
            // The leading spaces keep the SELECT, FROM and WHERE fragments apart when they are
            // joined. @FN is bound in createPDFFromDB from the FN request value.
            Query1 = Query1 + " SELECT " + ts_image_column;
            Query1 = Query1 + " FROM " + ts_image_table;
            Query1 = Query1 + " WHERE " + ts_image_table_key + "=@FN";

            String Query2 = "";
            // Query2 stays empty when no annotation table is configured, and createPDFFromDB takes
            // that as the signal to skip the annotation read.
            if (ts_annotation_table != "")
            {
                Query2 = Query2 + " SELECT " + ts_annotation_column;
                Query2 = Query2 + " FROM " + ts_annotation_table;
                Query2 = Query2 + " WHERE " + ts_annotation_table_key + "=@FN";
            }
            createPDFFromDB(ts_cstring, Query1, Query2);
        }

        t = new WelsavexTIFFServer.WelsavexTIFFServer();

    }


    /// <summary>
    /// Reads 32 KB at a time into a MemoryStream until Read returns zero or less, then returns the
    /// whole content as one array. For example, a 70,000-byte source takes three reads of 32768,
    /// 32768 and 4464 bytes, then one read of zero. deliverPDF uses it to buffer a downloaded PDF.
    /// </summary>
    public static byte[] ReadFully(Stream stream)
    {
        byte[] buffer = new byte[32768];
        using (MemoryStream ms = new MemoryStream())
        {
            while (true)
            {
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return ms.ToArray();
                ms.Write(buffer, 0, read);
            }
        }
    }

    /// <summary>
    /// Parses a virtual-document XML and renders from it. Every ts_vdoc_url and ts_vdoc_path entry
    /// is appended to vdocList in document order, and the last ts_vdoc_type seen decides the mode.
    /// For the file, directory and multidoc modes, MD picks a single entry; for multifile, every
    /// entry is merged into one folder.
    /// </summary>
    public void createPDFFromVDoc(String an)
    {
        ArrayList vdocList = new ArrayList();
        int vdocMax = 0;
        XmlTextReader r = null;
        // doc starts as the raw FN request value, which is the XML file path when VD is not
        // "session".
        String doc = Request["FN"];

        // When the XML has no ts_vdoc_type element, the document is treated as a single "file".
        String vdoc_type = "file";
        String session_vdoc_str = "";
        if (Session["AT_VDOC"] != null) session_vdoc_str = Session["AT_VDOC"].ToString();

        if (Request["VD"] == "session") // virtual doc stored in session
        {
            // With XmlNodeType.Element as the context, the session string is parsed as an element
            // fragment, so it needs no XML declaration or single root.
            r = new XmlTextReader(session_vdoc_str, XmlNodeType.Element, null);
        }
        else // virtual doc stored on disk
        {
            FileStream RS = new FileStream(doc, FileMode.Open, FileAccess.Read);
            r = new XmlTextReader(RS);
        }
        // Setting the resolver to null keeps DTDs and other external references named in the XML
        // from being fetched.
        r.XmlResolver = null;

        // MD is 1-based in the request and becomes a 0-based index; for example, MD=3 selects
        // vdocList[2]. A missing or non-numeric MD makes int.Parse throw, and the catch leaves
        // index 0.
        int MD = 0;
        try
        {
            MD = int.Parse(Request["MD"]) - 1;
        }
        catch { }

        try
        {
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    if (r.Name.Equals("ts_vdoc_type"))
                    {
                        // ReadString returns the element's text content and moves the reader past
                        // it.
                        vdoc_type = r.ReadString();
                    }
                    else if (r.Name.Equals("ts_vdoc_url"))
                    {
                        // Values starting with "http" are kept as URLs; any other value is treated
                        // as site-relative and mapped to a physical path with Server.MapPath.
                        // Insert at vdocMax always appends, because vdocMax equals the list count.
                        String str = r.ReadString();
                        if (str.Substring(0, 4) == "http")
                            vdocList.Insert(vdocMax, str);
                        else
                            vdocList.Insert(vdocMax, Server.MapPath(str));
                        vdocMax++;
                    }

                    // ts_vdoc_path values are stored verbatim as filesystem paths, with no MapPath
                    // step.
                    if (r.Name.Equals("ts_vdoc_path"))
                    {
                        vdocList.Insert(vdocMax, r.ReadString());
                        vdocMax++;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A parse error writes the exception message and ends the request; the finally block
            // still closes the reader while Response.End unwinds.
            Response.Write(ex.Message);
            Response.End();
        }
        finally
        {
            if (r != null)
                r.Close();
        }

        // multidoc and file/directory behave the same: the MD-selected entry is rendered alone,
        // downloaded first when it starts with "http" and otherwise read from disk.
        if (vdoc_type == "multidoc")
        {
            doc = vdocList[MD].ToString();
            if (doc.Substring(0, 4) == "http")
                createPDFFromURL(doc);
            else
                createPDFFromFile(doc, an, "");
        }
        else if (vdoc_type == "file" || vdoc_type == "directory")
        {
            //simple file/dir
            doc = vdocList[MD].ToString();
            if (doc.Substring(0, 4) == "http")
                createPDFFromURL(doc);
            else
                createPDFFromFile(doc, an, "");
        }
        else if (vdoc_type == "multifile")
        {
            // createTempMultiFileDoc returns the folder, not a file, so createPDFFromFile receives
            // a folder path with no extension and goes straight to the handler URL.
            doc = createTempMultiFileDoc(vdocList, vdocMax);
            createPDFFromFile(doc, an, "");
        }
    }

    /// <summary>
    /// Empties the temp folder, then writes entry i as (100000+i).tif. For example, three entries
    /// become 100000.tif, 100001.tif and 100002.tif, so the names have equal length and sort in
    /// list order. Emptying the folder also deletes any temp.tif, temp.xml or redacttemp.tif staged
    /// there earlier.
    /// </summary>
    public String createTempMultiFileDoc(ArrayList docFiles, int docCount)
    {
        int cnt = 0;
        String folderPath = t.tempDir;

        if (Directory.Exists(folderPath))
        {
            string[] files = Directory.GetFiles(folderPath);
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }

        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        // Only the first docCount entries are copied; createPDFFromVDoc passes vdocMax, which
        // equals the list length.
        for (cnt = 0; cnt < docCount; cnt++)
        {

            if (docFiles[cnt].ToString().Substring(0, 4) == "http")
            {
                // The request carries the process's default credentials, and the whole response
                // body is written to the numbered file.
                HttpWebRequest WebReq = (HttpWebRequest)WebRequest.Create(docFiles[cnt].ToString());
                WebReq.Credentials = CredentialCache.DefaultCredentials;
                HttpWebResponse WebResp = (HttpWebResponse)WebReq.GetResponse();
                // ReadWriteStream closes both the response stream and this file stream once
                // copying finishes.
                FileStream RS = new FileStream(folderPath + "/" + (100000 + cnt) + ".tif", FileMode.Create, FileAccess.Write);
                ReadWriteStream(WebResp.GetResponseStream(), RS);
                WebReq = null;
                WebResp.Close();
            }
            else
            {
                // File.Copy throws when the target already exists; the folder was just emptied and
                // each index is used once, so every name is new.
                File.Copy(docFiles[cnt].ToString(), folderPath + "/" + (100000 + cnt) + ".tif");
            }
        }

        return folderPath;
    }


    /// <summary>
    /// Copies in 256-byte chunks until Read returns 0, then closes both streams, so callers must
    /// not use either stream afterwards.
    /// </summary>
    private void ReadWriteStream(Stream readStream, Stream writeStream)
    {
        int Length = 256;
        Byte[] buffer = new Byte[Length];
        int bytesRead = readStream.Read(buffer, 0, Length);
        // write the required bytes
        while (bytesRead > 0)
        {
            writeStream.Write(buffer, 0, bytesRead);
            bytesRead = readStream.Read(buffer, 0, Length);
        }
        readStream.Close();
        writeStream.Close();
    }

    /// <summary>
    /// The coordinates are fractions of the page, with y measured upward from the bottom. For
    /// example, with Width 1000, Height 2000 and (0.1, 0.9, 0.3, 0.8), the box is x=100,
    /// y=(1-0.9)*2000=200, width=300-100=200, height=400-200=200. x1&lt;x2 and y1&gt;y2 are needed
    /// for a positive-size box.
    /// </summary>
    public void doRedact(Graphics g, int Height, int Width, float x1, float y1, float x2, float y2)
    {
        System.Drawing.SolidBrush sbrush = new System.Drawing.SolidBrush(Color.Black);
        float xx1 = 0, yy1 = 0, xx2 = 0, yy2 = 0;

        // This works fully off Image Width
        xx1 = x1 * Width;
        yy1 = (1 - y1) * Height;
        xx2 = x2 * Width - x1 * Width;
        yy2 = ((1 - y2) * Height) - ((1 - y1) * Height);

        g.FillRectangle(sbrush, xx1, yy1, xx2, yy2);


    }

    /// <summary>
    /// Returns true as soon as any jso element's text starts with "red". It returns false when the
    /// file does not exist or no such element occurs. The Read call after the element name moves
    /// the reader onto the element's text node, whose Value is tested.
    /// </summary>
    public Boolean checkRedact(String doc)
    {
        XmlTextReader r;
        XmlNodeType nType;
        String filename = doc;
        if (!File.Exists(filename)) return false;
        r = new XmlTextReader(filename);
        r.XmlResolver = null;
        while (r.Read())
        {
            nType = r.NodeType;
            if (nType == XmlNodeType.Element)
            {
                if (r.Name.ToString() == "jso")
                {
                    r.Read();
                    if (r.Value.ToString().Substring(0, 3) == "red")
                    {
                        r.Close();
                        return true;
                    }
                }
            }
        }
        r.Close();
        return false;
    }

    /// <summary>
    /// Draws every redaction recorded for one page. The caller passes a 0-based frame index, and
    /// the increment matches the 1-based page attribute, so frame 2 matches page "3". pageMatched
    /// stays set until the next annot_page element. A jso element whose text starts with "red" is
    /// drawn with the most recent pdf_params seen, so the params must come before their jso in the
    /// XML.
    /// </summary>
    public void renderRedact(Graphics g, int Height, int Width, int pageNumber, String doc)
    {
        pageNumber++;

        XmlTextReader r;
        XmlNodeType nType;
        String filename = doc;
        String strPdfParams = "";

        filename = doc;
        if (!File.Exists(filename)) return;

        r = new XmlTextReader(filename);
        r.XmlResolver = null;
        Boolean pageMatched = false;
        while (r.Read())
        {
            nType = r.NodeType;
            if (nType == XmlNodeType.Element)
            {
                // Every annot_page element resets the match first, so redactions listed under
                // other pages are ignored.
                if (r.Name.ToString() == "annot_page")
                {
                    pageMatched = false;
                    String GAPage = r.GetAttribute("page");
                    if (GAPage == pageNumber.ToString())
                    {
                        pageMatched = true;
                        filename = filename + "\nPage " + GAPage;
                    }
                }
                else if (pageMatched && r.Name.ToString() == "pdf_params")
                {
                    // Read moves onto the text node so that Value holds the parameter string.
                    r.Read();
                    strPdfParams = r.Value.ToString();
                }

                if (pageMatched && r.Name.ToString() == "jso")
                {
                    r.Read();
                    if (r.Value.ToString().Substring(0, 3) == "red")
                    {
                        filename = filename + "\nRedact " + strPdfParams;
                        // The first four space-separated values are x1, y1, x2 and y2. For
                        // example, "0.1 0.9 0.3 0.8" gives the box traced in doRedact.
                        // Convert.ToSingle parses them with the current thread culture.
                        String[] coords = strPdfParams.Split(' ');
                        filename = filename + "\n" + coords[0];
                        filename = filename + "\n" + coords[1];
                        filename = filename + "\n" + coords[2];
                        filename = filename + "\n" + coords[3];

                        doRedact(g, Height, Width, Convert.ToSingle(coords[0]), Convert.ToSingle(coords[1]), Convert.ToSingle(coords[2]), Convert.ToSingle(coords[3]));
                    }
                }
            }
        }
        r.Close();

    }

    /// <summary>
    /// Returns the first installed GDI+ encoder whose MIME type matches exactly, or null when none
    /// does.
    /// </summary>
    private static ImageCodecInfo GetEncoderInfo(String mimeType)
    {
        int j;
        ImageCodecInfo[] encoders;
        encoders = ImageCodecInfo.GetImageEncoders();
        for (j = 0; j < encoders.Length; ++j)
        {
            if (encoders[j].MimeType == mimeType)
                return encoders[j];
        }
        return null;
    }

    /// <summary>
    /// Sets or clears one pixel in 1-bit packed data, where each byte holds eight pixels and the
    /// leftmost pixel is the high bit. For example, x=10 on row y touches byte y*Stride+1 with mask
    /// 0x80&gt;&gt;2=0x20.
    /// </summary>
    protected void SetIndexedPixel(int x, int y, BitmapData bmd, bool pixel)
    {
        int index = y * bmd.Stride + (x >> 3);
        byte p = Marshal.ReadByte(bmd.Scan0, index);
        byte mask = (byte)(0x80 >> (x & 0x7));
        if (pixel)
            p |= mask;
        else
            p &= (byte)(mask ^ 0xFF);
        Marshal.WriteByte(bmd.Scan0, index, p);
    }

    // converts the image to monochrome
    public void reduceTo1Bit(System.Drawing.Bitmap s, System.Drawing.Bitmap d)
    {
        BitmapData sourceData = s.LockBits(new Rectangle(0, 0, s.Width, s.Height), ImageLockMode.ReadOnly, s.PixelFormat);
        BitmapData targetData = d.LockBits(new Rectangle(0, 0, d.Width, d.Height), ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);
        for (int y = 0; y < s.Height; ++y)
        {
            for (int x = 0; x < s.Width; ++x)
            {
                int index = y * sourceData.Stride + x * 4;
                System.Drawing.Color c = System.Drawing.Color.FromArgb(Marshal.ReadByte(sourceData.Scan0, index + 2), Marshal.ReadByte(sourceData.Scan0, index + 1), Marshal.ReadByte(sourceData.Scan0, index));
                if (c.GetBrightness() > 0.5f) SetIndexedPixel(x, y, targetData, true);
            }
        }
        d.UnlockBits(targetData);
        s.UnlockBits(sourceData);
    }

    /// <summary>
    /// Writes a redacted copy of the TIFF to redacttemp.tif and returns that path. Each frame is
    /// drawn into a 32-bit bitmap and has its redaction boxes painted on. 1-bit source frames are
    /// reduced back to 1 bit and CCITT4-compressed; other frames are LZW-compressed. The first
    /// frame is saved with MultiFrame, the others are appended with FrameDimensionPage, and a final
    /// Flush closes the file.
    /// </summary>
    public String redactTIFFFile(String doc, String an)
    {
        if (!System.IO.Directory.Exists(t.tempDir))
        {
            Directory.CreateDirectory(t.tempDir);
        }

        String fileN = t.tempDir + "/redacttemp.tif";

        FileStream RS_IMG = new FileStream(doc, FileMode.Open, FileAccess.Read);
        FileStream WS_IMG = new FileStream(fileN, FileMode.Create, FileAccess.Write);

        System.Drawing.Image img = null;

        img = System.Drawing.Image.FromStream(RS_IMG);
        // The first frame dimension of the image is used to select and count frames.
        System.Drawing.Imaging.FrameDimension fd = new System.Drawing.Imaging.FrameDimension(img.FrameDimensionsList[0]);

        int FCount = 0, FFrame = 0;
        // With PSX present, only the frame whose 0-based index is given by PS is kept, and the
        // copy has one page. PS must then parse as an integer, or int.Parse throws. Without PSX,
        // every frame is copied.
        if (Request["PSX"] != null && Request["PSX"].ToString() != "")
        {
            // PARTIAL FILE
            FCount = 1;
            FFrame = int.Parse(Request["PS"]);
            img.SelectActiveFrame(fd, FFrame);
        }
        else
        {
            // FULL FILE
            FCount = img.GetFrameCount(fd);
            img.SelectActiveFrame(fd, 0);
        }
        // create new Rectangle same size as Image
        Rectangle rect = new Rectangle(0, 0, img.Width, img.Height);
        Bitmap bit = new Bitmap(img.Width, img.Height);
        Graphics g = Graphics.FromImage(bit);
        g.DrawImage(img, rect, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
        bit.SetResolution(img.HorizontalResolution, img.VerticalResolution);
        // FFrame is 0 for a full file, so the first page's redactions are drawn; for a partial
        // file, the selected frame's own page entries are used.
        renderRedact(g, img.Height, img.Width, FFrame, an);

        // Power up the encoders
        ImageCodecInfo myImageCodecInfo;
        System.Drawing.Imaging.Encoder myEncoder;
        EncoderParameter myEncoderParameter;
        EncoderParameters myEncoderParameters;

        // SAVE BACK TO TEMP FOLDER
        myImageCodecInfo = GetEncoderInfo("image/tiff");

        myEncoder = System.Drawing.Imaging.Encoder.SaveFlag;
        myEncoderParameters = new EncoderParameters(2);

        // Save the first page (frame).
        myEncoderParameter = new EncoderParameter(myEncoder, (long)EncoderValue.MultiFrame);
        myEncoderParameters.Param[0] = myEncoderParameter;

        // The compression chosen here applies to the whole output file and is based on the first
        // active frame's pixel format.
        if (img.PixelFormat == PixelFormat.Format1bppIndexed)
        {
            myEncoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
        }
        else
        {
            myEncoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionLZW);
        }

        Bitmap MTIF1bpp = new Bitmap(img.Width, img.Height, PixelFormat.Format1bppIndexed);

        // SET DPI 1-BIT
        if (img.PixelFormat == PixelFormat.Format1bppIndexed)
        {
            reduceTo1Bit(bit, MTIF1bpp);
            MTIF1bpp.SetResolution(img.HorizontalResolution, img.VerticalResolution);
            MTIF1bpp.Save(WS_IMG, myImageCodecInfo, myEncoderParameters);
        }
        else
        {
            bit.SetResolution(img.HorizontalResolution, img.VerticalResolution);
            bit.Save(WS_IMG, myImageCodecInfo, myEncoderParameters);
        }

        // Save the other multiframes

        myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
        Bitmap IMGX = null;
        Bitmap bit2 = null;
        if (FCount > 1)
        {
            // create new Rectangle same size as Image
            for (int f = 1; f < FCount; f++)
            {
                img.SelectActiveFrame(fd, f);

                // The 1-bit branch can reuse bit as scratch, because in that case the multi-frame
                // encoder belongs to MTIF1bpp; the other branch draws into bit2 so that bit keeps
                // the encoder.
                if (img.PixelFormat == PixelFormat.Format1bppIndexed)
                { 
                    rect = new Rectangle(0, 0, img.Width, img.Height);
                    bit = new Bitmap(img.Width, img.Height);
                    g = Graphics.FromImage(bit);
                    g.DrawImage(img, rect, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);

                    renderRedact(g, img.Height, img.Width, f, an);


                    IMGX = new Bitmap(img.Width, img.Height, PixelFormat.Format1bppIndexed);

                    reduceTo1Bit(bit, IMGX);
                    IMGX.SetResolution(img.HorizontalResolution, img.VerticalResolution);
                    MTIF1bpp.SaveAdd(IMGX, myEncoderParameters);
                }
                else
                {
                    // create new Rectangle same size as Image
                    rect = new Rectangle(0, 0, img.Width, img.Height);
                    bit2 = new Bitmap(img.Width, img.Height);
                    g = Graphics.FromImage(bit2);
                    g.DrawImage(img, rect, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
                    renderRedact(g, img.Height, img.Width, f, an);

                    bit.SaveAdd(bit2, myEncoderParameters);
                }
            }
        }

        // The Flush save flag finishes the multi-frame file on the same Bitmap that began it; the
        // file is incomplete until this call.
        myEncoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.Flush);
        myEncoderParameters.Param[0] = myEncoderParameter;

        if (img.PixelFormat == PixelFormat.Format1bppIndexed)
            MTIF1bpp.SaveAdd(myEncoderParameters);
        else
            bit.SaveAdd(myEncoderParameters);

        img.Dispose();
        bit.Dispose();
        if (IMGX != null) IMGX.Dispose();
        if (bit2 != null) bit2.Dispose();

        RS_IMG.Close();
        WS_IMG.Close();

        return fileN;
    }

    /// <summary>
    /// Extensions found in the jpg/jpeg/gif list go straight to createPDFFromFile. Any other input
    /// is a single image file or a folder of page images, which is first rewritten as an LZW
    /// multi-frame temp.tif. Annotations come from GetAnnotations when the session backend is
    /// CUSTOM; otherwise the an path is used as given.
    /// </summary>
    public void createPDFFromNTI(String doc, String an, String rx)
    {
        Boolean isDir = false;
        String[] files = null;
        FileStream RS, PRS = null;
        System.Drawing.Image img = null;
        System.Drawing.Image page = null;
        String imageTypes = "jpg,jpeg,gif";
        String ext = doc.Substring(doc.LastIndexOf(".") + 1);

        // IndexOf on the comma-separated list makes this a substring test, so any extension that
        // appears inside "jpg,jpeg,gif" takes this path.
        if (imageTypes.IndexOf(ext.ToLower()) >= 0)
        {
            createPDFFromFile(doc, an, rx);
        }
        else
        {
            // In a folder, files matching *.png.* are the pages, in the order Directory.GetFiles
            // returns them; the first becomes the base image that later pages are appended to.
            if (Directory.Exists(doc))
            {
                // DIRECTORY OF PAGE IMAGES
                isDir = true;
                files = Directory.GetFiles(doc, "*.png.*");
                RS = new FileStream(files[0], FileMode.Open, FileAccess.Read);
                // This reads the session value directly rather than the ts_net_backend field; in
                // CUSTOM mode, images come from SolraTro's GetStream instead of the opened file.
                if ((String)Session["ts_net_backend"] == "CUSTOM")
                    img = System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(files[0]));
                else
                    img = System.Drawing.Image.FromStream(RS);
            }
            else
            {
                RS = new FileStream(doc, FileMode.Open, FileAccess.Read);
                if ((String)Session["ts_net_backend"] == "CUSTOM")
                    img = System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(doc));
                else
                    img = System.Drawing.Image.FromStream(RS);
            }

            String filePath = t.tempDir + "/temp.tif";
            if (!System.IO.Directory.Exists(t.tempDir))
            {
                Directory.CreateDirectory(t.tempDir);
            }

            System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.SaveFlag;
            ImageCodecInfo myImageCodecInfo = GetEncoderInfo("image/tiff");
            EncoderParameters myEncoderParameters = new EncoderParameters(2);
            EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, (long)EncoderValue.MultiFrame);
            myEncoderParameters.Param[0] = myEncoderParameter;
            myEncoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionLZW);
            // Saving with MultiFrame starts the multi-frame file; later pages are appended with
            // FrameDimensionPage and completed by the Flush below.
            img.Save(filePath, myImageCodecInfo, myEncoderParameters);

            // Save the other pages
            myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
            if (isDir)
            {
                for (int p = 1; p < files.Length; p++)
                {
                    if ((String)Session["ts_net_backend"] == "CUSTOM")
                    {
                        page = System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(files[p]));
                    }
                    else
                    {
                        PRS = new FileStream(files[p], FileMode.Open, FileAccess.Read);
                        page = System.Drawing.Image.FromStream(PRS);
                    }
                    img.SaveAdd(page, myEncoderParameters);
                    page.Dispose();
                    // PRS still holds the previous page's stream in CUSTOM mode, where it is not
                    // reassigned; closing an already-closed FileStream does not throw.
                    if (PRS != null) PRS.Close();
                }
            }

            myEncoderParameter = new EncoderParameter(myEncoder, (long)EncoderValue.Flush);
            myEncoderParameters.Param[0] = myEncoderParameter;
            img.SaveAdd(myEncoderParameters);
            img.Dispose();
            RS.Close();

            // The step counter records how far the annotation write got, so the error output shows
            // which stage failed next to the HTML-encoded file name.
            if ((String)Session["ts_net_backend"] == "CUSTOM")
            {
                String filePath2 = t.tempDir + "/temp.xml";
                FileStream WS_ANN = null;

                int step = 0;

                try
                {
                    WS_ANN = new FileStream(filePath2, FileMode.Create, FileAccess.Write);
                    step = 1;
                    System.Text.Encoding enc = System.Text.Encoding.GetEncoding("windows-1252");
                    step = 2;
                    StreamWriter outFile = new StreamWriter(WS_ANN, enc);
                    step = 3;
                    outFile.Write(SolraTro.SolraTro.GetAnnotations(an));
                    step = 4;
                    outFile.Close();
                    step = 5;
                    WS_ANN.Close();
                }
                catch (Exception ex)
                {
                    Response.Write("STEP " + step + " : AnFile=" + HttpUtility.HtmlEncode(an) + "<BR>" + HttpUtility.HtmlEncode(ex.Message));
                    t.writeToTSLog(ex.StackTrace);
                    if (WS_ANN != null) WS_ANN.Close();
                    Response.End();
                }

                createPDFFromFile(filePath, filePath2, rx);
            }
            else
            {
                createPDFFromFile(filePath, an, rx);
            }
            // createPDFFromFile already ends the response on every path; this call covers any
            // return that gets back here.
            Response.End();
        }
    }


    /// <summary>
    /// Converts a text file to a PDF with one paragraph per line. A line equal to ts_gen_pagesep
    /// starts a new page, and reading stops at end of file or at a line equal to ts_gen_fileend.
    /// The page size is A4 unless the setting is "LETTER", and the font is Courier unless the
    /// setting is "TIMES_ROMAN".
    /// </summary>
    public void renderTextPDF(String doc)
    {
        Response.Write("Gen text");
        System.IO.MemoryStream OutputStream = new System.IO.MemoryStream();
        Document pdfDoc = new Document(iTextSharp.text.PageSize.A4);
        if (ts_gen_pagesize == "LETTER")
        {
            // The A4 document is closed and replaced before any writer is attached, so only the
            // Letter document produces output.
            pdfDoc.Close();
            pdfDoc = new Document(iTextSharp.text.PageSize.Letter);
        }
        PdfWriter writer = PdfWriter.GetInstance(pdfDoc, OutputStream);
        Font font = new Font(iTextSharp.text.Font.COURIER, ts_gen_fontsize);
        if (ts_gen_font == "TIMES_ROMAN")
        {
            font = new Font(iTextSharp.text.Font.TIMES_ROMAN, ts_gen_fontsize);
        }
        pdfDoc.Open();

        // CloseStream=false keeps the MemoryStream open after pdfDoc.Close, so its bytes can still
        // be copied to the response.
        writer.CloseStream = false;

        StreamReader reader = File.OpenText(doc);
        String line = null;
        while (((line = reader.ReadLine()) != null) && (line != ts_gen_fileend))
        {
            if (line == ts_gen_pagesep)
                pdfDoc.NewPage();
            else
                pdfDoc.Add(new iTextSharp.text.Paragraph(line, font));
        }

        reader.Close();
        pdfDoc.Close();

        Response.Clear();
        Response.AppendHeader("Content-Disposition", "filename=test.pdf");
        Response.ContentType = "application/pdf";
        // GetBuffer can be longer than the content, so only Length bytes are sent.
        Response.OutputStream.Write(OutputStream.GetBuffer(), 0, (int)OutputStream.Length);
        Response.OutputStream.Flush();
        Response.End();

    }

    /// <summary>
    /// .pdf files are sent unchanged and .txt files go through renderTextPDF; both paths end the
    /// request there. Other files can be replaced by a redacted temp copy and are then passed to
    /// the handler through a URL that carries the request's viewing parameters.
    /// </summary>
    public void createPDFFromFile(String doc, String an, String rx)
    {
        FileInfo fileInfo = new FileInfo(doc);
        String ext = fileInfo.Extension.ToString().ToLower();

        if (ext == ".pdf")
        {
            Response.Clear();
            Response.ContentType = "application/pdf";
            Response.WriteFile(doc);
            Response.End();
        }
        else if (ext == ".txt")
        {
            renderTextPDF(doc);
            Response.End();
        }


        // Redaction runs only when the setting is "true" and the annotation file exists and holds
        // at least one "red" jso entry; doc then points at redacttemp.tif.
        if (ts_secure_redaction == "true" && checkRedact(an))
        {
            doc = redactTIFFFile(doc, an);
        }

        String domain = "";

        // domain is the request URL up to the slash before the page name. For example, a URL whose
        // path ends in /app/tssppdf.aspx?FN=x yields everything before /tssppdf.aspx. When neither
        // page name appears, domain stays empty and the URL becomes relative.
        if (Request.Url.ToString().IndexOf("tssppdf.aspx") >= 0) domain = Request.Url.ToString().Substring(0, Request.Url.ToString().IndexOf("tssppdf.aspx") - 1);
        if (Request.Url.ToString().IndexOf("tiffpilot.aspx") >= 0) domain = Request.Url.ToString().Substring(0, Request.Url.ToString().IndexOf("tiffpilot.aspx") - 1);

        // FN carries the local path of the file to render, which may be a temp copy, and PD=1 is
        // always present; each optional value is added only when the request has it non-empty.
        String url1 = "" + domain + "/tiffpilot.exe?FN=" + doc + "&PD=1";
        if (Request["SS"] != null && Request["SS"].ToString() != "")
            url1 = url1 + "&SS=" + Request["SS"].ToString();

        if (Request["SN"] != null && Request["SN"].ToString() != "")
            url1 = url1 + "&SN=" + Request["SN"].ToString();

        if (Request["SV"] != null && Request["SV"].ToString() != "")
            url1 = url1 + "&SV=" + Request["SV"].ToString();

        if (Request["PSX"] != null && Request["PSX"].ToString() != "")
            url1 = url1 + "&PSX=" + Request["PSX"].ToString();

        if (Request["PSY"] != null && Request["PSY"].ToString() != "")
            url1 = url1 + "&PSY=" + Request["PSY"].ToString();

        if (Request["PEX"] != null && Request["PEX"].ToString() != "")
            url1 = url1 + "&PEX=" + Request["PEX"].ToString();

        if (Request["PEY"] != null && Request["PEY"].ToString() != "")
            url1 = url1 + "&PEY=" + Request["PEY"].ToString();

        // With rx equal to "1", annotations are left off. Otherwise the an argument, which may be
        // a staged temp.xml path, is sent rather than the request's own AN value.
        if (rx != "1" && Request["AN"] != null && Request["AN"].ToString() != "")
            url1 = url1 + "&AN=" + an;

        if (Request["PN"] != null && Request["PN"].ToString() != "")
            url1 = url1 + "&PN=" + Request["PN"].ToString();

        // PS is forwarded the same way with or without PSX.
        if (Request["PS"] != null && Request["PS"].ToString() != "")
        {
            if (Request["PSX"] != null && Request["PSX"].ToString() != "")
                url1 = url1 + "&PS=" + Request["PS"].ToString();
            else
                url1 = url1 + "&PS=" + Request["PS"].ToString();
        }

        deliverPDF(url1);

        Response.End();
    }

    /// <summary>
    /// With SPDF=1, the PDF is returned as a save.pdf attachment. AR=1 sends the file mapped from
    /// FN directly; otherwise the handler URL is downloaded and its bytes are written out, and a
    /// download error adds a text message instead. Without SPDF, the browser is redirected, and
    /// endResponse false leaves ending the request to the caller.
    /// </summary>
    public void deliverPDF(String URL)
    {
        if (Request["SPDF"] == "1")
        {
            Response.ContentType = "application/pdf";
            Response.AddHeader("content-disposition", "attachment;filename=save.pdf");
            if (Request["AR"] == "1") // ARCAP FILE ADD
            {
                Response.WriteFile(WelsavexTIFFServer.WelsavexTIFFServer.docPath(Request["FN"]));
            }
            else
            {
                WebClient req = new WebClient();
                Stream myStream = req.OpenRead(URL);

                try
                {
                    byte[] data = ReadFully(myStream);
                    Response.BinaryWrite(data);
                }
                catch (Exception ex)
                {
                    Response.Write("Error occured while downloading PDF");
                }
                myStream.Close();
                req.Dispose();
            }
        }
        else
        {
            Response.Redirect(URL, false);
        }
    }

    /// <summary>
    /// Copies the first row's column 0 blob to temp.tif in 100000-byte chunks, looping while a full
    /// chunk comes back. A 250000-byte blob gives chunks of 100000, 100000 and 50000. A 200000-byte
    /// blob ends with a final read of 0, so the last write is empty. With no matching row, GetBytes
    /// throws.
    /// </summary>
    public void createPDFFromDB(String CString, String Query1, String Query2)
    {
        String filePath = t.tempDir + "/temp.tif";
        String filePath2 = t.tempDir + "/temp.xml";

        SqlConnection myConnection = new SqlConnection(CString);

        SqlCommand myCommand = new SqlCommand(Query1, myConnection);
        myCommand.Parameters.AddWithValue("@FN", "" + Request["FN"]);
        myConnection.Open();
        SqlDataReader myReader = myCommand.ExecuteReader();
        myReader.Read();

        FileStream fs;
        BinaryWriter bw;

        int bufferSize = 100000;
        byte[] outbyte = new byte[bufferSize];
        long retval;
        long startIndex = 0;

        if (!System.IO.Directory.Exists(t.tempDir))
        {
            Directory.CreateDirectory(t.tempDir);
        }

        fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
        bw = new BinaryWriter(fs);


        startIndex = 0;
        retval = myReader.GetBytes(0, startIndex, outbyte, 0, bufferSize);

        while (retval == bufferSize)
        {
            bw.Write(outbyte);
            bw.Flush();
            startIndex += bufferSize;
            retval = myReader.GetBytes(0, startIndex, outbyte, 0, bufferSize);

        }

        bw.Write(outbyte, 0, (int)retval);
        bw.Flush();
        bw.Close();
        fs.Close();
        // The first reader must be closed before the second command runs on the same connection,
        // which allows only one open reader here.
        myReader.Close();

        // Load and Write Annotation
        if (Query2 != "")
        {
            myCommand = new SqlCommand(Query2, myConnection);
            myCommand.Parameters.AddWithValue("@FN", "" + Request["FN"]);
            myReader = myCommand.ExecuteReader();
            // temp.xml is written only when a row with a non-NULL value comes back. Its path is
            // passed on regardless, so a file left from an earlier request may be used, and a
            // missing file makes checkRedact return false.
            if (myReader.Read())
            {
                if (!myReader.IsDBNull(0))
                {
                    StreamWriter outFile = new StreamWriter(filePath2);
                    outFile.Write(myReader.GetString(0));
                    outFile.Close();
                }
            }
            myReader.Close();
        }
        myConnection.Close();




        createPDFFromFile(filePath, filePath2, "");
    }

    /// <summary>
    /// Writes the stream returned by GetStream to temp.tif, then writes the text from
    /// GetAnnotations to temp.xml in windows-1252 encoding, and renders both. A failure while
    /// writing annotations reports the step reached, logs the stack trace and ends the request.
    /// </summary>
    public void createPDFFromCustomStream(String TIFFFile, String AnFile, String rx)
    {
        if (!System.IO.Directory.Exists(t.tempDir))
        {
            Directory.CreateDirectory(t.tempDir);
        }

        String filePath = t.tempDir + "/temp.tif";
        String filePath2 = t.tempDir + "/temp.xml";

        FileStream WS_IMG = new FileStream(filePath, FileMode.Create, FileAccess.Write);

        System.IO.MemoryStream TIFFStream;
        TIFFStream = SolraTro.SolraTro.GetStream(TIFFFile);

        // GetBuffer can return a larger array than the data it holds, so the write is limited to
        // the stream's Length.
        int buflength = (int)TIFFStream.Length;
        byte[] Buffer = TIFFStream.GetBuffer();

        WS_IMG.Write(Buffer, 0, buflength);
        TIFFStream.Close();
        WS_IMG.Close();

        FileStream WS_ANN = null;

        int step = 0;

        try
        {
            WS_ANN = new FileStream(filePath2, FileMode.Create, FileAccess.Write);
            step = 1;
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("windows-1252");
            step = 2;
            StreamWriter outFile = new StreamWriter(WS_ANN, enc);
            step = 3;
            outFile.Write(SolraTro.SolraTro.GetAnnotations(AnFile));
            step = 4;
            outFile.Close();
            step = 5;
            WS_ANN.Close();
        }
        catch (Exception ex)
        {
            Response.Write("STEP " + step + " : AnFile=" + HttpUtility.HtmlEncode(AnFile) + "<BR>" + HttpUtility.HtmlEncode(ex.Message));
            t.writeToTSLog(ex.StackTrace);
            if (WS_ANN != null) WS_ANN.Close();
            Response.End();
        }

        createPDFFromFile(filePath, filePath2, rx);
    }

    #region Web Form Designer generated code
    /// <summary>
    /// InitializeComponent is empty, so this only forwards to base.OnInit.
    /// </summary>
    override protected void OnInit(EventArgs e)
    {
        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        base.OnInit(e);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {

    }
    #endregion

    /// <summary>
    /// Downloads the whole response into memory in 1 KB chunks, writes it to temp.tif and renders
    /// it with no annotations. Because the staged name ends in .tif, createPDFFromFile never takes
    /// its .pdf or .txt branch here, whatever the downloaded content is.
    /// </summary>
    public void createPDFFromURL(String URL)
    {
        if (!System.IO.Directory.Exists(t.tempDir))
        {
            Directory.CreateDirectory(t.tempDir);
        }

        String filePath = t.tempDir + "/temp.tif";

        HttpWebRequest WebReq = (HttpWebRequest)WebRequest.Create(URL);
        WebReq.Credentials = CredentialCache.DefaultCredentials;
        HttpWebResponse WebResp = (HttpWebResponse)WebReq.GetResponse();

        Stream sout = WebResp.GetResponseStream();
        MemoryStream stream2 = new MemoryStream();
        byte[] Buffer = new byte[1024];


        try
        {
            int ctr = sout.Read(Buffer, 0, Buffer.Length);
            while (ctr > 0)
            {
                stream2.Write(Buffer, 0, ctr);
                ctr = sout.Read(Buffer, 0, Buffer.Length);
            }
        }
        finally
        {
            // The finally block closes the response stream and response even when a read fails
            // partway.
            sout.Close();
            WebResp.Close();
        }

        long fileLength = stream2.Length;

        Byte[] fileData = stream2.ToArray();

        FileStream WS_IMG = new FileStream(filePath, FileMode.Create, FileAccess.Write);


        WS_IMG.Write(fileData, 0, (int)fileLength);
        WebResp.Close();
        WS_IMG.Close();

        createPDFFromFile(filePath, "", "");

    }
}
