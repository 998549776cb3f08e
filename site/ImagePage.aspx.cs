/*
 * Answers one image-viewer request per page instance. Page_Load reads the backend settings from
 * the session and uses the query string to choose one handler. For the .NET or ALL backend it can
 * write license or log-test text, hand off to TIFFServerRender, stream a document's bytes, or
 * resolve a page from a plain file, a folder or a virtual-document XML list. For the DB backend it
 * builds a SELECT query for loadImageFromDB. Each image handler copies the size, rotation, invert
 * and stamp parameters onto t, then renders a thumbnail, a page count or the page, and ends the
 * response; renderImageGDI or renderImageVic is chosen from the compression value, the session
 * ts_net_backend setting and is64bit.
 */
using System;
using WelsavexTIFFServerAudit;
using SolraTro;
using QualaRix;
using System.Collections;

/// <summary>
/// ASP.NET creates a new instance for each request and calls OnInit and then Page_Load on it, so
/// the fields start from their initial values every time.
/// </summary>
public class ImagePage : System.Web.UI.Page
{
    /// <summary>
    /// Off by default. Only loadImageUsingVDoc changes it, by copying its trace argument, so on the
    /// Page_Load path the debug log call in loadImageFromFile stays off.
    /// </summary>
    private bool debug = false;
    /// <summary>
    /// Created anew in Page_Load before any branch runs; every other method uses it, so none of
    /// them may be called before Page_Load.
    /// </summary>
    WelsavexTIFFServer.WelsavexTIFFServer t;
    /// <summary>
    /// True only for the exact value "1"; a missing AR or any other value, such as "true", gives
    /// false.
    /// </summary>
    public bool isAltRenderDoc()
    {
        string AR = Request["AR"];
        if (AR != null && AR == "1")
            return true;
        return false;
    }
    protected void Page_Load(object sender, EventArgs e)
    //
    // Main entry point - determines app to run
    // 
    {
        // The VIEW action is logged before t exists and before any branch is picked, so requests
        // that end in a diagnostic or error response are logged too.
        TIFFServerAudit.logAction("VIEW");
        t = new WelsavexTIFFServer.WelsavexTIFFServer();
        string VDoc = Request["VD"];
        // Both flags are passed only to loadImageUsingVDoc, so that path always writes its debug
        // lines and never looks up the compression.
        bool trace = true;
        bool checkCompression = false;

        // get session variables
        string ts_net_backend;
        string ts_backend;
        string genericErrorMessage;
        string ts_secure_redaction;
        string ts_image_column;
        string ts_image_table;
        string ts_image_table_key;
        string ts_cstring;

        // Prefixing with "" turns a missing session entry into an empty string instead of null, so
        // the comparisons below simply fail to match; a backend other than .NET, ALL or DB renders
        // nothing.
        ts_net_backend = "" + Session["ts_net_backend"];
        ts_backend = "" + Session["ts_backend"];
        genericErrorMessage = "" + Session["genericErrorMessage"];
        ts_secure_redaction = "" + Session["ts_secure_redaction"];
        ts_image_column = "" + Session["ts_image_column"];
        ts_image_table = "" + Session["ts_image_table"];
        ts_image_table_key = "" + Session["ts_image_table_key"];
        ts_cstring = "" + Session["ts_cstring"];

        string Query;

        if ((ts_backend == ".NET" || ts_backend == "ALL"))
        {
            // The branches are tried in this order and the first match wins: LI, AR, DE, LW, then
            // an absent or empty VD picks the plain-file loader and any other VD the
            // virtual-document loader. Response.End stops the request by throwing
            // ThreadAbortException, so nothing later in the page runs.
            if (Request["LI"] != null)
            {
                System.Web.HttpContext.Current.Response.Write("Product and License Information :<BR>" + feValidateLicense());
                Response.End();
            }
            else if (isAltRenderDoc())
            {
                TIFFServerRender.renderImage("", "", "", t.ValidateLicense());
                Response.End();
            }
            else if (Request["DE"] != null)
            {
                // decryptDoc writes the body itself, and Response.End keeps anything else from
                // being added after it.
                decryptDoc();
                Response.End();
            }
            else if (Request["LW"] != null)
            {
                System.Web.HttpContext.Current.Response.Write("Log Write Test OK :" + feTestLogWrite());
                Response.End();
            }
            else if (VDoc == "" || VDoc == null)
                loadImageFromFile();

            else
                loadImageUsingVDoc(trace, checkCompression);
        }
        else if (ts_backend == "DB")
        {
            Query = "";
            //
            // Query has the syntax SELECT YYYY From XXXX Where ZZZZ = 'FFFF'
            // where YYYY represents the column name holding the image
            // XXXX represents the table name
            // ZZZZ represents the key to use to determine the appropriate image
            // FFFF represents the key value that will be matched the equal
            Query += " SELECT " + ts_image_column;
            Query += " FROM " + ts_image_table;
            // Single quotes in FN are doubled, the SQL way of writing a quote inside a literal, so
            // a'b becomes 'a''b'. A missing FN gives the empty literal ''. The column, table and
            // key names are inserted from the session as they are.
            Query += " WHERE " + ts_image_table_key + "='" + ("" + Request["FN"]).Replace("'", "''") + "'";
            loadImageFromDB(ts_cstring, Query);
        }
    }

    /// <summary>
    /// Makes the ValidateLicense call before reading licenseCheck, and Page_Load writes the
    /// returned text after the product-information heading.
    /// </summary>
    public string feValidateLicense()
    {
        t.ValidateLicense();
        return t.licenseCheck;
    }

    /// <summary>
    /// Returns whatever text writeToTSLogTest gives back for the fixed message; Page_Load appends
    /// it to the log-write test line.
    /// </summary>
    public string feTestLogWrite()
    {
        return t.writeToTSLogTest("Log Write Test");
    }
    public void loadImageUsingVDoc(bool trace, bool checkCompression)
        // Example :     
        // Request["VD"] ( FN=session ) - a way to identify that Virtual Documents will be used
        //  which contains details of all virtual documents - will be passed by the caller each time
        // FN - gets replaced with the URL describing the virtual document - this can be thought of as the 
        //  original "Document / Case" reference which will be assigned by the calling application
        //
        // example of the XML :
        // 
        // <ts_virtual_documents>
        //      <ts_vdoc_type>multifile</ts_vdoc_type>
        //      <ts_vdoc_url>/Pathname1/Img0000001.tif</ts_vdoc_url>
        //      <ts_vdoc_url>/Pathname1/Img0000002.tif</ts_vdoc_url>
        //      <ts_vdoc_path>c:\Pathname2</ts_vdoc_path>
        // </ts_virtual_documents>
        //
        // Format can be :-
        // directory - treats each path input as a directory ( providing a list of all files within that directory ) as separate documents
        // multifile - treats a set of file paths as one document
        // multidoc - uses the pageNumber to index through the pathnames as if they were separate documents
    {
        // Sets the page-wide flag, so every writeToTSLog call in this method follows the trace
        // argument.
        debug=trace;

        if (debug)
            t.writeToTSLog("loadImageUsingVDoc:ID=" + Request.ServerVariables["AUTH_USER"] + ":SID=" + Session.SessionID);

        // Holds one entry per ts_vdoc_url or ts_vdoc_path element, in document order.
        // FinalPageCount always equals its count, so each Insert at FinalPageCount appends.
        ArrayList list = new ArrayList();
        //
        int pageNumber = 0;
        int FinalPageCount = 0;
        // 
        System.Xml.XmlTextReader xr = null;
        //
        string FN = Request["FN"];
        // Stays "file" when the XML has no ts_vdoc_type element, so the first list entry is then
        // treated as a single document.
        string virtualDocType = "file";
        string sessionXML = "";
        // Not changed inside the parsing try, so the error message below always reports 0. The
        // multifile and multidoc branches set it later from PN or MD.
        int fileNumber = 0;
        // Get virtual document from Session XML or file
        try
        {
            if (debug)
                t.writeToTSLog("AT_VDOC=" + Session["AT_VDOC"]);

            if (Session["AT_VDOC"] != null)
                sessionXML = Session["AT_VDOC"].ToString();

            // VD=session parses the AT_VDOC session value as an XML fragment; a missing AT_VDOC
            // leaves sessionXML empty. Any other VD value opens the file that docPath returns for
            // FN.
            if (Request["VD"] == "session")
            {
                xr = new System.Xml.XmlTextReader(sessionXML, System.Xml.XmlNodeType.Element, null);
            }
            else
            {
                System.IO.FileStream fs = new System.IO.FileStream(WelsavexTIFFServer.WelsavexTIFFServer.docPath(FN), System.IO.FileMode.Open, System.IO.FileAccess.Read);
                xr = new System.Xml.XmlTextReader(fs);
            }
            // With no resolver set, the reader does not fetch external resources that the XML
            // refers to.
            xr.XmlResolver = null;
            while (xr.Read())
            {
                if (xr.NodeType == System.Xml.XmlNodeType.Element)
                {
                    if (xr.Name.Equals("ts_vdoc_type"))
                    {
                        virtualDocType = xr.ReadString();
                    }
                    else if (xr.Name.Equals("ts_vdoc_url"))
                    {
                        String pathname = xr.ReadString();
                        // A pathname starting with http is kept as a URL, with ".tif_http" changed
                        // to ".tif". Anything else is treated as a site-relative path and mapped
                        // to a physical path. A pathname shorter than four characters makes
                        // Substring throw, which ends the parsing in the catch below.
                        if (pathname.Substring(0, 4) == "http")
                        {
                            pathname = pathname.Replace(".tif_http", ".tif");
                            list.Insert(FinalPageCount, pathname);
                        }
                        else
                            list.Insert(FinalPageCount, Server.MapPath(pathname));
                        FinalPageCount++;
                    }
                    // ts_vdoc_path values are stored as they are, not mapped, and count toward
                    // FinalPageCount just like URLs.
                    if (xr.Name.Equals("ts_vdoc_path"))
                    {
                        // just a path of files to combine
                        // - we will produce a list of file names
                        list.Insert(FinalPageCount, xr.ReadString());
                        FinalPageCount++;
                    }
                }
            }

        }
        catch (Exception e)
        {
            if (debug)
                t.writeToTSLog("renderMessage:ID=" + Request.ServerVariables["AUTH_USER"] + ":SID=" + Session.SessionID + ":ERROR=" + e.Message);

            // The message includes the session XML so the failing input can be seen. Response.End
            // then stops the request, and the finally block still closes the reader.
            t.renderMessage("1001/108:" + e.Message + " SessionXML='" + sessionXML + "'.  File number= " + fileNumber);
            Response.End();
        }
        finally
        {
            if (xr != null)
                xr.Close();
        }

        // for multi page TIFFs we need to work out the file number from the input
        String docName = "";
        // Each document type sets docName and the two page properties differently. For multifile
        // and directory, pageNumber is fixed at "1" and logicalPageNumber carries PN. For file and
        // multidoc, PN goes into both.
        if (virtualDocType == "multifile")
        {
            // file list
            if (Request["PC"] == "Y")
            {
                System.Web.HttpContext.Current.Response.ContentType = "text/html";
                // For multifile, the page count is the number of list entries, and it is reported
                // before PN is read.
                System.Web.HttpContext.Current.Response.Write("afPageCount=" + FinalPageCount + ";isJPEGTIFF=0;");
                if (debug)
                    t.writeToTSLog("complete:ID=" + Request.ServerVariables["AUTH_USER"] + ":SID=" + Session.SessionID);
                Response.End();
            }
            try
            {
                // PN is 1-based: PN=3 gives fileNumber 2, so docName is the third list entry and
                // logicalPageNumber is "3". A missing or non-numeric PN leaves fileNumber at 0,
                // the first entry.
                fileNumber = Int32.Parse(Request["PN"]) - 1;
            }
            catch { }

            try
            {
                t.pageNumber = "1";
                docName = list[fileNumber].ToString();
                t.logicalPageNumber = (fileNumber + 1).ToString();
            }
            catch (Exception e)
            {
                // An index past the end of the list lands here. docName stays empty and control
                // continues to the rendering below.
                t.renderMessage("1001/141:" + e.Message + " SessionXML='" + sessionXML + "'.  File number= " + fileNumber);
            }
        }
        else if (virtualDocType == "multidoc")
        {
            try
            {
                // MD picks the list entry (MD=2 gives the second entry) and PN is the page within
                // it. A missing or non-numeric MD falls back to the first entry.
                fileNumber = Int32.Parse(Request["MD"]) - 1;
            }
            catch { }

            try
            {
                docName = list[fileNumber].ToString();
                t.pageNumber = Request["PN"];
                t.logicalPageNumber = t.pageNumber;
                // An absent PN sends "1" as pageNumber, but logicalPageNumber was copied before
                // this default is applied and keeps the null or empty value.
                if (t.pageNumber == "" || t.pageNumber == null) t.pageNumber = "1";
            }
            catch (Exception e)
            {
                t.renderMessage("1001/165:" + e.Message + " SessionXML='" + sessionXML + "'.  File number= " + fileNumber);
            }

        }
        else if (virtualDocType == "directory")
        {
            // Only the first list entry is used as the directory. PN selects files[PN-1], so PN=4
            // gives files[3] and logicalPageNumber "4"; a missing or non-numeric PN gives
            // files[0].
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(list[fileNumber].ToString());
            System.IO.FileInfo[] files =
                dir.GetFiles();
            try
            {
                pageNumber = Int32.Parse(Request["PN"]) - 1;
            } catch { }
            // calculate the page count
            if (Request["PC"] == "Y")
            {
                Response.ContentType = "text/html";
                // Here the page count is the number of files in the directory, whatever their
                // type.
                System.Web.HttpContext.Current.Response.Write("afPageCount=" + files.Length + ";isJPEGTIFF=0;");
                if (debug)
                    t.writeToTSLog("complete:ID=" + Request.ServerVariables["AUTH_USER"] + ":SID=" + Session.SessionID);
                System.Web.HttpContext.Current.Response.End();
            }
            else
            {
                docName = files[pageNumber].FullName;
                t.pageNumber = "1";
                t.logicalPageNumber=(pageNumber + 1).ToString();
            }
        }
        else if (virtualDocType == "file")
        {
            try
            {
                // The default type uses only the first list entry; any later entries are read but
                // not used.
                docName = list[fileNumber].ToString();
                t.pageNumber = Request["PN"];
                t.logicalPageNumber = t.pageNumber;
                if (t.pageNumber == "" || t.pageNumber == null) t.pageNumber = "1";
            }
            catch (Exception e)
            {
                t.renderMessage("1001/211:" + e.Message + " SessionXML='" + sessionXML + "'.  File number= " + fileNumber);
            }
        }

        // set up pageWidth, pageHeight and pageRotation
        t.imageWidth = Request["WI"];
        t.imageHeight = Request["HI"];
        t.imageRotation = Request["RO"];
        t.imageInvert = Request["IN"];
        t.stampName = Request["SN"];
        t.stampValue = Request["SV"];

        // 
        // Handle thumbnailing before decompression to speed this process up
        //
        if (Request["SS"] != null)
        {
            // SS is negated and shifted: SS=-3 gives pageNumber 2 and SS=2 gives -3. If SS does
            // not parse, pageNumber keeps its earlier value, which is 0, or PN-1 for directory
            // documents.
            try
            {
                pageNumber = -int.Parse(Request["SS"]) - 1;
            }
            catch { }

            t.renderSSFromFile(pageNumber, docName);
            Response.End();
        }
        // Only multidoc and file documents get here with PC=Y, because the multifile and directory
        // branches have already answered and ended; the count then comes from renderPCFromFile on
        // docName.
        if (Request["PC"] == "Y")
        {
            t.renderPCFromFile(docName);
            Response.End();
        }

        // load and process image
        try
        {
            // An empty docName, left when an earlier branch failed, makes Substring throw, and the
            // catch below reports it.
            if (docName.Substring(0, 4) == "http")
                checkCompression = false;   // getCompression fails if the initial document is a URL

            // 4 is the value used when no compression lookup is made. With the false that
            // Page_Load passes, it stays 4 and the first branch below is taken.
            int CompressionAlgorithm = 4;

            if (checkCompression)
            {
                if (debug)
                    t.writeToTSLog("getCompression:ID=" + Request.ServerVariables["AUTH_USER"] + ":SID=" + Session.SessionID + ":TDOC=" + docName);

                CompressionAlgorithm = WelsavexTIFFServer.WelsavexTIFFServer.getCompression(docName);
            }
            // Values below 6 go to renderImageGDI when ts_net_backend is not ALL, when docName is
            // a URL, or when is64bit is true. Only a local file with ts_net_backend ALL and
            // is64bit false goes to renderImageVic. A null ts_net_backend session value makes
            // ToString throw into the catch.
            if (CompressionAlgorithm < 6)
                if (Session["ts_net_backend"].ToString() != "ALL" || docName.Substring(0, 4) == "http" || WelsavexTIFFServer.WelsavexTIFFServer.is64bit)
                {
                    if (debug)
                        t.writeToTSLog("renderImageGDI:ID=" + Request.ServerVariables["AUTH_USER"] + ":SID=" + Session.SessionID);
                    t.renderImageGDI(docName);
                }
                else
                {
                    t.renderImageVic(docName);
                }

            else
            {
                // The values 6, 7 and 32773 follow the same choice without the URL test. Any other
                // value renders an unsupported-compression message instead of an image.
                switch (CompressionAlgorithm)
                {
                    case 6:
                    case 7:
                    case (32773):
                        if (Session["ts_net_backend"].ToString() != "ALL" || WelsavexTIFFServer.WelsavexTIFFServer.is64bit)
                        {
                            if (debug)
                                t.writeToTSLog("renderImageGDI:ID=" + Request.ServerVariables["AUTH_USER"] + ":SID=" + Session.SessionID);
                            t.renderImageGDI(docName);
                        }
                        else
                        {
                            t.renderImageVic(docName);
                        }
                        break;
                    default:
                        t.renderMessage("1004/248: Unsupported Compression Type(" + CompressionAlgorithm + ") - " + docName);
                        break;
                }
            }
        }
        catch (Exception e)
        {
            if (debug)
                t.writeToTSLog("renderMessage:ID=" + Request.ServerVariables["AUTH_USER"] + ":SID=" + Session.SessionID + ":ERROR=" + e.ToString());

            // The full exception text, stack trace included, is rendered, and Response.End then
            // stops the request.
            t.renderMessage("1002:" + e.ToString());
            Response.End();
        }
        if (debug)
            t.writeToTSLog("complete:ID=" + Request.ServerVariables["AUTH_USER"] + ":SID=" + Session.SessionID);
    }
    
    /// <summary>
    /// Sends the bytes of the FN document as the response body, with a content type chosen from its
    /// extension. FN must be present, because ToString on a missing value throws. For the CUSTOM
    /// backend the existence check is skipped and the path goes straight to SolraTro.GetStream.
    /// </summary>
    public void decryptDoc()
    {
        String @file = WelsavexTIFFServer.WelsavexTIFFServer.docPath(Request["FN"].ToString());
        System.IO.FileInfo f = new System.IO.FileInfo(@file);
        if ((string)System.Web.HttpContext.Current.Session["ts_net_backend"] == "CUSTOM")
        {
            // no existence check for the CUSTOM backend
        }
        else
        {
            if (!(f.Exists))
            {
                t.renderMessage("1003(227):" + @file + " does not exist.");
                Response.End();
            }
        }
        // Clear drops anything already buffered, so the body holds only the document bytes.
        Response.Clear();
        Response.AddHeader("Content-type", SolraTro.SolraTro.ContentType((f.Extension)));

        // take the underlying document name and return a series of bytes
        System.IO.MemoryStream b = SolraTro.SolraTro.GetStream(@file);
        Response.BinaryWrite(b.ToArray());
    }
    
    /// <summary>
    /// True when the text after the last dot is png, jpg, jpeg or gif in any case, for example
    /// "scan.JPG". Otherwise the text after the first dot must be png.enc, so "scan.png.enc"
    /// matches but "a.b.png.enc" does not. Callers pass full paths, so a dot in a folder name also
    /// moves the first-dot test. A name with no dot is compared whole, because LastIndexOf returns
    /// -1 and Substring then starts at 0.
    /// </summary>
    private bool isNonTIFFImage(String file)
    {
        string Extension = "png,jpg,jpeg,gif";
        string Ext = file.Substring(file.LastIndexOf(".") + 1);

        if (Array.IndexOf(Extension.Split(','), Ext.ToLower()) >= 0)
            return true;
        Extension = "png.enc";
        Ext = file.Substring(file.IndexOf(".") + 1);
        if (Extension == Ext.ToLower())
            return true;
        return false;
    }

    /// <summary>
    /// FN is resolved through docPath to either a single file or a folder whose files are pages. A
    /// single file is rendered with PN as the page inside it. For a folder, PN picks a file and
    /// page "1" of that file is drawn. The CUSTOM backend skips every existence check and is
    /// treated as a single file.
    /// </summary>
    public void loadImageFromFile()
    {
        int fileNumberToLoad = 0;
        string @file = "";

        // handle file from variable FN
        if (Request["FN"] != null)
            @file = WelsavexTIFFServer.WelsavexTIFFServer.docPath(Request["FN"].ToString());

        bool statelessRendering = false;
        if ((string)System.Web.HttpContext.Current.Session["ts_net_backend"] == "CUSTOM")
        {
            statelessRendering = true;
        }
        else
        {
        
            // When FN names neither a file nor a folder, a PC request still gets the count format,
            // with 0, instead of an error message.
            if (!System.IO.File.Exists(@file) && !System.IO.Directory.Exists(@file))
            {
                if (Request["PC"] == "Y")
                {
                    Response.ContentType = "text/html";
                    System.Web.HttpContext.Current.Response.Write("afPageCount=0;isJPEGTIFF=0;");
                }
                else
                {
                    t.renderMessage("1003(281):" + @file + " does not exist.");
                }
                Response.End();
            }
            else
            {
            
                if (System.IO.File.Exists(@file))
                {
                    statelessRendering = true;
                }
                else
                {
                    System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(@file);
                    System.IO.FileInfo[] files =
                        dir.GetFiles();
                    System.IO.FileInfo[] xmlfiles =
                        dir.GetFiles("*.xml");
                    System.IO.FileInfo[] txtfiles =
                        dir.GetFiles("*.txt");
                    try
                    {
                        // A missing or non-numeric PN leaves fileNumberToLoad at 0, the first
                        // counted file.
                        fileNumberToLoad = Int32.Parse(Request["PN"]) - 1;
                    }
                    catch { }
                    if (Request["PC"] == "Y")
                    {
                        Response.ContentType = "text/html";
                        // The count leaves out .xml and .txt files, so 10 files of which 2 are
                        // .xml and 1 is .txt report afPageCount=7. isPNG=1 is added when
                        // isNonTIFFImage accepts the first file.
                        System.Web.HttpContext.Current.Response.Write("afPageCount=" + (files.Length - (xmlfiles.Length + txtfiles.Length)) + ";isJPEGTIFF=0;");
                        if (files.Length > 0 && isNonTIFFImage(files[0].FullName))
                        {
                            System.Web.HttpContext.Current.Response.Write("isPNG=1;");
                        }
                        
                        System.Web.HttpContext.Current.Response.End();
                    }
                    else
                    {
                        int counter = 0;
                        // Collects the indexes of files that are not .txt or .xml, so PN counts
                        // only image pages. For [a.tif, b.xml, c.tif] it holds [0, 2], and PN=2
                        // selects c.tif.
                        int[] fileNumbers = new int[files.Length];
                        for (int i = 0; i < files.Length; i++)
                        {
                            // skip .txt and .xml files
                            if (files[i].Extension == ".txt" || files[i].Extension == ".xml")
                                continue;

                            fileNumbers[counter] = i;
                            counter++;
                        }
                        // a page beyond the folder's images has no file
                        Array.Resize(ref fileNumbers, counter);
                        @file = files[fileNumbers[fileNumberToLoad]].FullName;
                    }
                }
            }
        }

        // Receives the raw FN, not the resolved path held in @file.
        t.fileName = Request["FN"];
        
        if (statelessRendering)
        {
            // For a single file, PN becomes both the page inside it and the logical page; without
            // a numeric PN both are "1".
            fileNumberToLoad = 1;
            try
            {
                fileNumberToLoad = Int32.Parse(Request["PN"]);
            }
            catch {}
            t.pageNumber = fileNumberToLoad.ToString();
            t.logicalPageNumber = fileNumberToLoad.ToString();
            if (t.pageNumber == "" || t.pageNumber == null) t.pageNumber = "1";
        }
        else
        {
            // For a folder, the chosen file is drawn from its page "1", while logicalPageNumber
            // carries PN, which defaults to 1.
            fileNumberToLoad = 1;
            try
            {
                fileNumberToLoad = Int32.Parse(Request["PN"]);
            }
            catch { }
            t.pageNumber = "1";
            t.logicalPageNumber = fileNumberToLoad.ToString();
        }

        // set up pageWidth, pageHeight and pageRotation
        t.imageWidth = Request["WI"];
        t.imageHeight = Request["HI"];
        t.imageRotation = Request["RO"];
        t.imageInvert = Request["IN"];
        t.stampName = Request["SN"];
        t.stampValue = Request["SV"];
        // 
        // Handle thumbnailing before decompression to speed this process up
        //
        if (Request["SS"] != null)
        {
            // Uses the same SS mapping as loadImageUsingVDoc, so SS=-3 gives 2. A value that does
            // not parse leaves the PN-based number set above.
            try
            {
                fileNumberToLoad = -int.Parse(Request["SS"]) - 1;
            }
            catch { }
            
            t.renderSSFromFile(fileNumberToLoad, @file);
            Response.End();
        }
        // Reached with PC=Y only for a single file or the CUSTOM backend, because a folder's count
        // was already answered and ended above.
        if (Request["PC"] == "Y")
        {
            t.renderPCFromFile(@file);
            Response.End();
        }
        if (debug)
            t.writeToTSLog("PN=" + Request["PN"] + "/" + t.pageNumber + "/" + t.logicalPageNumber);
        // load and process image
        try
            {
                int CompressionAlgorithm;
                // The CUSTOM backend does not read the file to get its compression and assumes 4,
                // which leads to the first branch below.
                if ((string)System.Web.HttpContext.Current.Session["ts_net_backend"] == "CUSTOM")
                {
                 CompressionAlgorithm = 4;
                }
                else
                {
                    CompressionAlgorithm = WelsavexTIFFServer.WelsavexTIFFServer.getCompression(@file);
                }
            if (CompressionAlgorithm < 6)
            {

                if (Session["ts_net_backend"].ToString() != "ALL" || WelsavexTIFFServer.WelsavexTIFFServer.is64bit)
                {
                    t.renderImageGDI(@file);
                }
                else
                {
                    t.renderImageVic(@file);
                }
            }
            else if (CompressionAlgorithm == 6 || CompressionAlgorithm == 7 || CompressionAlgorithm == 32773 || isNonTIFFImage(@file))
            {
                // This branch is reached by the values 6, 7 and 32773, or by any png, jpg, jpeg,
                // gif or png.enc name. The non-TIFF names always use renderImageGDI, whatever the
                // backend setting.
                if (Session["ts_net_backend"].ToString() != "ALL" || isNonTIFFImage(@file) || WelsavexTIFFServer.WelsavexTIFFServer.is64bit)
                {
                    t.renderImageGDI(@file);
                }
                else
                {
                    t.renderImageVic(@file);
                }
            }
            else
            {
                t.renderMessage("1004/469: Unsupported Compression Type(" + CompressionAlgorithm + ") - " + @file);
            }
        }
        catch (Exception e)
        {
            // The exception text is rendered without an error-code prefix, and control still
            // reaches the Response.End below.
            t.renderMessage(e.ToString());
        }
        // t is released before Response.End, which ends the request on every path that reaches it.
        t = null;
        Response.End();
    }
    /// <summary>
    /// Copies the view parameters to t, has t load the image with the given connection string and
    /// query, then answers SS with a thumbnail, PC=Y with a page count and anything else with the
    /// image. The load runs before those checks, so even a count request loads the image first. PN
    /// goes to pageNumber unchanged with no default, and no stamp parameters are set.
    /// </summary>
    public void loadImageFromDB(string CString, String Query)
    {
        int pageNumber = 0;
        // set up pageWidth, pageHeight and pageRotation
        t.imageWidth = Request["WI"];
        t.imageHeight = Request["HI"];
        t.imageRotation = Request["RO"];
        t.imageInvert = Request["IN"];
        t.pageNumber = Request["PN"];
        t.loadImageFromDB(CString, Query);
        if (Request["SS"] != null)
        {
            try
            {
                // SS=-3 gives 2 and SS=2 gives -3; an SS that does not parse leaves 0.
                pageNumber = -int.Parse(Request["SS"]) - 1;
            }
            catch { }

            t.renderSS(pageNumber, "");
            Response.End();
        }
        if (Request["PC"] == "Y")
        {
            t.renderPC();
            Response.End();
        }
        else
            t.renderImage("");
    }

    /// <summary>
    /// Calls the empty InitializeComponent and then base.OnInit, which raises the Init event.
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
}
