using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Web;

namespace WelsavexTIFFServer
{
    /// <summary>
    /// The image engine of ImagePage.aspx, tssppdf.aspx and ts_edit.aspx: it loads a document (a file,
    /// a URL, the custom store or a database row) and answers its pages as PNG images, its page
    /// count or a message.
    /// </summary>
    public class WelsavexTIFFServer
    {
        public static bool is64bit = Environment.Is64BitProcess;
        public static string siteTemp = Path.Combine(HttpRuntime.AppDomainAppPath, "temp");
        static readonly object logLock = new object();
        const int thumbnailWidth = 100;

        public string fileName;
        public string pageNumber;
        public string logicalPageNumber;
        public string imageWidth;
        public string imageHeight;
        public string imageRotation;
        public string imageInvert;
        public string stampName;
        public string stampValue;
        public string licenseCheck;
        public string tempDir = Path.Combine(siteTemp, HttpContext.Current.Session.SessionID);

        // the document that renderImage(""), renderPC() and renderSS(n, "") work on
        MemoryStream document;

        /// <summary>
        /// The Compression tag (259) of a TIFF's first page; 1 when the tag is absent, 0 for a file
        /// that is not a TIFF.
        /// </summary>
        public static int getCompression(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            {
                bool intel = fs.ReadByte() == 'I';
                Func<long, int, long> read = (offset, size) =>
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    long value = 0;
                    for (int i = 0; i < size; i++)
                    {
                        long b = fs.ReadByte();
                        value = intel ? value | (b << (8 * i)) : (value << 8) | b;
                    }
                    return value;
                };
                if (read(2, 2) != 42)
                    return 0;
                long ifd = read(4, 4);
                long entries = read(ifd, 2);
                for (long i = 0; i < entries; i++)
                {
                    if (read(ifd + 2 + i * 12, 2) == 259)
                        return (int)read(ifd + 2 + i * 12 + 8, 2);
                }
                return 1;
            }
        }

        void load(string path)
        {
            if (path.StartsWith("http"))
                document = new MemoryStream(new WebClient().DownloadData(path));
            else if ("" + HttpContext.Current.Session["ts_net_backend"] == "CUSTOM")
                document = SolraTro.SolraTro.GetStream(path);
            else
                document = new MemoryStream(File.ReadAllBytes(path));
        }

        public void loadImageFromDB(string cstring, string query)
        {
            using (SqlConnection connection = new SqlConnection(cstring))
            {
                connection.Open();
                SqlDataReader reader = new SqlCommand(query, connection).ExecuteReader();
                reader.Read();
                document = new MemoryStream((byte[])reader[0]);
            }
        }

        public void renderImageGDI(string path)
        {
            load(path);
            renderImage("");
        }

        public void renderImageVic(string path)
        {
            // The native renderer of 32-bit installations is not part of this site: GDI+ renders.
            renderImageGDI(path);
        }

        /// <summary>
        /// Page pageNumber at imageWidth x imageHeight, turned by imageRotation, inverted for
        /// imageInvert 1 and stamped with stampValue, as a PNG.
        /// </summary>
        public void renderImage(string path)
        {
            if (path != "")
                load(path);
            Bitmap page = drawPage(number(pageNumber, 1) - 1, number(imageWidth, 0), number(imageHeight, 0), imageInvert == "1");
            int rotation = number(imageRotation, 0);
            if (rotation == 90)
                page.RotateFlip(RotateFlipType.Rotate90FlipNone);
            else if (rotation == 180)
                page.RotateFlip(RotateFlipType.Rotate180FlipNone);
            else if (rotation == 270)
                page.RotateFlip(RotateFlipType.Rotate270FlipNone);
            if (!String.IsNullOrEmpty(stampValue))
            {
                using (Graphics g = Graphics.FromImage(page))
                using (Font font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold))
                    g.DrawString(stampValue, font, Brushes.Red, 5, 5);
            }
            sendPNG(page);
        }

        public void renderPCFromFile(string path)
        {
            load(path);
            renderPC();
        }

        public void renderPC()
        {
            using (Image img = openDocument())
                renderMessage("afPageCount=" + img.GetFrameCount(new FrameDimension(img.FrameDimensionsList[0])) + ";isJPEGTIFF=0;");
        }

        public void renderSSFromFile(int page, string path)
        {
            load(path);
            renderSS(page, "");
        }

        /// <summary>
        /// A thumbnail of page (0-based) that fits imageWidth x imageHeight, or thumbnailWidth wide.
        /// </summary>
        public void renderSS(int page, string path)
        {
            if (path != "")
                load(path);
            int width = number(imageWidth, 0), height = number(imageHeight, 0);
            if (width == 0 && height == 0)
                width = thumbnailWidth;
            sendPNG(drawPage(page, width, height, false));
        }

        public void renderMessage(string text)
        {
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.Write(text);
        }

        /// <summary>
        /// Appends a timestamped line to the log; answers null, or the error when it could not.
        /// </summary>
        public string writeToTSLog(string text)
        {
            return appendToTemp("tiffserver.log", DateTime.Now + ":" + text);
        }

        public string writeToTSLogTest(string text)
        {
            return writeToTSLog(text) ?? Path.Combine(siteTemp, "tiffserver.log");
        }

        public bool ValidateLicense()
        {
            // No licence is installed with this site: it runs as an unlicensed evaluation copy.
            licenseCheck = "WelsavexTIFFServer " + GetType().Assembly.GetName().Version + "<BR>License : none, unlicensed evaluation copy";
            return false;
        }

        /// <summary>
        /// A path that a request names (a document, a folder of pages, annotations, an archive
        /// folder), when it lies in the document folder: the session's ts_doc_root, relative to the
        /// site's folder. Any other path is refused (403).
        /// </summary>
        public static string docPath(string path)
        {
            char sep = Path.DirectorySeparatorChar;
            string root = Path.GetFullPath(Path.Combine(HttpRuntime.AppDomainAppPath, "" + HttpContext.Current.Session["ts_doc_root"])).TrimEnd(sep) + sep;
            if (!(Path.GetFullPath(path).TrimEnd(sep) + sep).StartsWith(root, StringComparison.Ordinal))
                throw new HttpException(403, path + " is outside the document folder.");
            return path;
        }

        internal static string appendToTemp(string name, string line)
        {
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(siteTemp);
                    File.AppendAllText(Path.Combine(siteTemp, name), line + Environment.NewLine);
                }
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        Image openDocument()
        {
            document.Position = 0;
            return Image.FromStream(document);
        }

        // page index (0-based) drawn to fit width x height keeping its proportions; 0 for a size
        // that is not given, neither for the page's own size
        Bitmap drawPage(int index, int width, int height, bool invert)
        {
            using (Image img = openDocument())
            {
                img.SelectActiveFrame(new FrameDimension(img.FrameDimensionsList[0]), index);
                if (width == 0 && height == 0)
                {
                    width = img.Width;
                    height = img.Height;
                }
                else if (width == 0 || (height != 0 && (long)height * img.Width < (long)width * img.Height))
                    width = Math.Max(1, img.Width * height / img.Height);
                else
                    height = Math.Max(1, img.Height * width / img.Width);

                ImageAttributes colours = new ImageAttributes();
                if (invert)
                {
                    colours.SetColorMatrix(new ColorMatrix(new float[][] {
                        new float[] { -1, 0, 0, 0, 0 }, new float[] { 0, -1, 0, 0, 0 }, new float[] { 0, 0, -1, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 }, new float[] { 1, 1, 1, 0, 1 } }));
                }
                Bitmap page = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(page))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, new Rectangle(0, 0, width, height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, colours);
                }
                return page;
            }
        }

        static void sendPNG(Bitmap page)
        {
            HttpContext.Current.Response.ContentType = "image/png";
            using (MemoryStream png = new MemoryStream())
            {
                page.Save(png, ImageFormat.Png);
                png.WriteTo(HttpContext.Current.Response.OutputStream);
            }
            page.Dispose();
        }

        static int number(string text, int otherwise)
        {
            int value;
            return Int32.TryParse(text, out value) ? value : otherwise;
        }
    }
}
