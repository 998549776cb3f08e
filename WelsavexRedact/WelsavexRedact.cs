using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Xml;

namespace WelsavexRedact
{
    /// <summary>
    /// Burns the redaction annotations of a document into its TIFF.
    /// </summary>
    public class WelsavexRedact
    {
        /// <summary>
        /// Draws every page of archivedCopy into red_tiff with a black box for each annotation of
        /// red_ann whose jso starts with "red".
        /// </summary>
        public void redactTIFFFile(string red_tiff, string red_ann, string archivedCopy)
        {
            List<Bitmap> pages = new List<Bitmap>();
            using (FileStream fs = File.OpenRead(archivedCopy))
            using (Image img = Image.FromStream(fs))
            {
                FrameDimension fd = new FrameDimension(img.FrameDimensionsList[0]);
                for (int p = 0; p < img.GetFrameCount(fd); p++)
                {
                    img.SelectActiveFrame(fd, p);
                    Bitmap page = new Bitmap(img.Width, img.Height);
                    if (img.HorizontalResolution > 0 && img.VerticalResolution > 0)
                        page.SetResolution(img.HorizontalResolution, img.VerticalResolution);
                    using (Graphics g = Graphics.FromImage(page))
                    {
                        g.DrawImage(img, 0, 0, img.Width, img.Height);
                        foreach (RectangleF box in redactions(red_ann, p + 1, img.Width, img.Height))
                            g.FillRectangle(Brushes.Black, box);
                    }
                    pages.Add(page);
                }
            }

            // The pages are encoded in memory first, so that red_tiff is only replaced once all are.
            MemoryStream tiff = new MemoryStream();
            if (pages.Count == 1)
            {
                pages[0].Save(tiff, ImageFormat.Tiff);
            }
            else
            {
                ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.MimeType == "image/tiff");
                EncoderParameters parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
                pages[0].Save(tiff, codec, parameters);
                parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                for (int p = 1; p < pages.Count; p++)
                    pages[0].SaveAdd(pages[p], parameters);
                parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
                pages[0].SaveAdd(parameters);
            }
            File.WriteAllBytes(red_tiff, tiff.ToArray());
            pages.ForEach(p => p.Dispose());
        }

        // The boxes of a page (1-based): pdf_params "x1 y1 x2 y2" are fractions of the page's width
        // and height, y counted from the bottom; each applies to the jso that follows it.
        static List<RectangleF> redactions(string red_ann, int page, int width, int height)
        {
            List<RectangleF> boxes = new List<RectangleF>();
            XmlTextReader r = new XmlTextReader(red_ann);
            r.XmlResolver = null;
            bool pageMatched = false;
            string pdfParams = "";
            while (r.Read())
            {
                if (r.NodeType != XmlNodeType.Element)
                    continue;
                if (r.Name == "annot_page")
                    pageMatched = r.GetAttribute("page") == page.ToString();
                else if (pageMatched && r.Name == "pdf_params")
                    pdfParams = r.ReadString();
                else if (pageMatched && r.Name == "jso" && r.ReadString().StartsWith("red"))
                {
                    float[] c = Array.ConvertAll(pdfParams.Trim().Split(' '), s => Single.Parse(s, CultureInfo.InvariantCulture));
                    boxes.Add(new RectangleF(c[0] * width, (1 - c[1]) * height, (c[2] - c[0]) * width, (c[1] - c[3]) * height));
                }
            }
            r.Close();
            return boxes;
        }
    }
}
