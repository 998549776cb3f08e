/*
 * Stores and loads page images and annotation text as files with an .enc suffix, whose bytes are
 * shifted down by a constant on write and back up on read. SampleCrypto holds the shift:
 * EncryptAnnot produces shifted annotation bytes, and DecryptFile reads any .enc file back into a
 * memory stream. SolraTro's static methods build on these. GetStream and GetAnnotations read,
 * SaveAnnotations and SaveEditedImages write, and writeToTSLog appends request details to a log
 * file. Callers pass paths without .enc, and each method that touches an encoded file appends it
 * itself.
 */
using System;
using System.Web;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

namespace SolraTro
{
	public class SolraTro
    {
        /// <summary>
        /// Returns the decoded bytes of TIFFFilePath plus .enc with the stream position left at the
        /// end, so a reader must rewind first; a missing file throws from DecryptFile.
        /// </summary>
        public static MemoryStream GetStream(String TIFFFilePath)

        {
            SampleCrypto sc = new SampleCrypto();
            MemoryStream msOut = sc.DecryptFile(TIFFFilePath, "");
            return msOut;
        }

        /// <summary>
        /// A null path yields an empty nots_annot element, and a path with no .enc file yields an
        /// empty ts_annot element; otherwise the decoded bytes are read as UTF-8, matching
        /// EncryptAnnot.
        /// </summary>
        public static String GetAnnotations(String AnFilePath)
        {
            if (AnFilePath == null)
            {
                return "<nots_annot></nots_annot>";
            }       
            FileInfo fi = new FileInfo(AnFilePath + ".enc");
            if (fi.Exists)
            {
                SampleCrypto sc2 = new SampleCrypto();
                MemoryStream anms = sc2.DecryptFile(AnFilePath, "");

                Encoding enc = Encoding.UTF8;
                // Only Length bytes are decoded because GetBuffer can return a longer array with
                // unused trailing space.
                String anString = enc.GetString(anms.GetBuffer(), 0, (int)anms.Length);
                anms.Close();
                return anString;
            }
            return "<ts_annot></ts_annot>";
        }

        /// <summary>
        /// An empty string deletes the stored file instead of writing one; any exception is logged,
        /// written into the current HTTP response, and ends that response.
        /// </summary>
        public static bool SaveAnnotations(String FilePath, String Annotations)
        {

            try
            {
                writeToTSLog(Annotations + ":-:" + FilePath);
                if (Annotations == "")
                {
                    //if the string is empty delete the file, if it exists;
                    FileInfo fi = new FileInfo(FilePath + ".enc");
                    if (fi.Exists)
                    {
                        fi.Delete();
                    }
                    return true;
                }
                SampleCrypto sc3 = new SampleCrypto();
                FileStream fs = new FileStream(FilePath + ".enc",  FileMode.Create , FileAccess.Write);

                Encoding encoding = Encoding.GetEncoding("windows-1252");
                StreamWriter sw = new StreamWriter(fs, encoding);
                // The shifted bytes become a string through windows-1252 and the writer re-encodes
                // with the same code page, so the file holds the shifted bytes rather than UTF-8
                // text.
                Annotations = encoding.GetString(sc3.EncryptAnnot(Annotations));
                sw.Write(Annotations);
                sw.Close();
                fs.Close();
                return true;
            }
            catch (Exception e)
            {
                SolraTro.writeToTSLog(e.ToString());
                HttpContext.Current.Response.Write(e.ToString());
                HttpContext.Current.Response.End();
                return false;
            }
        }

       
        public static bool SetZonedImage(String sFilePath, MemoryStream msImageSection)
        {
            // Throws if the stream does not hold an image Bitmap can read; the result always goes
            // to the same fixed path.
            Bitmap zonedImage = new Bitmap(msImageSection);
            zonedImage.Save("c:/temp/y.tif", ImageFormat.Tiff);
            zonedImage.Dispose();
            return true;
        }

        /// <summary>
        /// Appends a timestamp, the current request URL, the message and a blank line; any failure,
        /// including having no current HTTP request, is swallowed.
        /// </summary>
        public static void writeToTSLog(String  s)
        {
            String logFileName = "d:/yourlogfile.txt";
           System.IO.StreamWriter sw;
            try
            {
                sw = new System.IO.StreamWriter(logFileName, true);
                if (sw != null)
                {
                    sw.WriteLine(System.DateTime.Now + ":" + HttpContext.Current.Request.RawUrl);
                    sw.WriteLine(s);
                    sw.WriteLine();
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception)
            {
            }
        }

         /// <summary>
         /// Lower-cases the extension first, so .PDF and .pdf both match; any other extension falls
         /// back to text/html, and a null ext throws.
         /// </summary>
         public static string ContentType(string ext)
         {
           string returntype = "";
         switch (ext.ToLower())
         {
            case ".doc":
                returntype = "application/msword";
                break;
            case ".pdf":
                returntype = "application/pdf";
                break;
            case ".ppt":
                returntype = "application/ms-powerpoint";
                break;
            case ".xls":
                returntype = "application/vnd.ms-excel";
                break;
            default:
                returntype = "text/html";
                break;
        }
        return returntype;
    }
         public static bool Lock(String TIFFFileName)
         {
             return true;
         }

         public static void UnLock(String TIFFFileName)
         {
         }

         /// <summary>
         /// Index 0 keeps the given names, while later indexes get _i inserted. AnnotationStrings
         /// must be at least as long as TIFFStreams, and both names need the . or _ they are cut
         /// at, or Substring throws.
         /// </summary>
         public static void SaveEditedImages(string TIFFFileName, MemoryStream[] TIFFStreams, string AnnotationFileName, string[] AnnotationStrings)
         {
             int i=0; 
             for(int c = TIFFStreams.Length ;i<c;i++)
                {
                  //Destination file
                    FileStream fsOut;
                    if (i == 0)
                    {
                        fsOut = File.Create(TIFFFileName + ".enc");
                    }
                    else
                    {
                        // For scan.tif and i = 2 this gives scan_2.tif.enc.
                        fsOut = File.Create(TIFFFileName.Substring(0, TIFFFileName.LastIndexOf(".")) + "_" + i + ".tif.enc");
                    }
                    // Write out encrypted content
                    BinaryWriter bw = new BinaryWriter(fsOut);
                    int iLen = (int)TIFFStreams[i].Length;
                    // GetBuffer returns the stream's own array, so the shift below also changes
                    // the caller's stream; the loop may cover spare capacity past Length, but only
                    // iLen bytes are written.
                    byte[] yourBytes = TIFFStreams[i].GetBuffer ();

                    byte ival = 53;
                    for (int j = 0; j < yourBytes.Length; j++)
                    {
                        // Byte arithmetic wraps: 20 - 53 stores 223, and DecryptFile adding 53
                        // gives 276, which wraps back to 20.
                        yourBytes[j] = (byte)(yourBytes[j] - ival);
                    }
                    bw.Write(yourBytes, 0, iLen);
                
                bw.Close();
                fsOut.Close();
                  if (i == 0)
                  {
                      SaveAnnotations(AnnotationFileName, AnnotationStrings[i]);
                  }
                  else
                  {
                      // For scan_ann.xml and i = 2, the cut at the last _ gives scan_2_ann.xml,
                      // and SaveAnnotations appends .enc.
                      SaveAnnotations(AnnotationFileName.Substring(0, AnnotationFileName.LastIndexOf("_")) + "_" + i + "_ann.xml", AnnotationStrings[i]);
                  }
             }
         }
    }

    public class SampleCrypto
    {
         /// <summary>
         /// Shifts UTF-8 bytes down by the same constant used for images, so DecryptFile can
         /// restore them.
         /// </summary>
         public byte[] EncryptAnnot(String anString)
        {
            Encoding enc = Encoding.UTF8;
            byte[] yourBytes = enc.GetBytes(anString);
            byte ival = 53;
            for (int i = 0; i < yourBytes.Length; i++)
            {
                yourBytes[i] = (byte)(yourBytes[i] - ival);
            }
            return yourBytes;
        }

        /// <summary>
        /// The shift is undone only when sPassword is empty; otherwise the bytes are copied as
        /// stored.
        /// </summary>
        public MemoryStream DecryptFile(String sFileIn, String sPassword)
        {
            //Open source file
            sFileIn += ".enc";
            try
            {
                FileStream fsIn = new FileStream(sFileIn,
                                                   FileMode.Open, FileAccess.Read);

                MemoryStream msOut = new MemoryStream();

                const int ciBufferSize = 4096;
                Byte[] bData = new Byte[ciBufferSize];
                int iBytesRead;
               byte ival = 53;

                // Reads 4096-byte blocks until Read returns 0; that final pass writes zero bytes,
                // so no separate end check is needed.
                do {
                    iBytesRead = fsIn.Read(bData, 0, ciBufferSize);
                    for (int i = 0; i < iBytesRead; i++)
                    {
                        if (sPassword == "")
                        {
                            bData[i] = (byte)(bData[i] + ival);
                        }
                    }
                    msOut.Write(bData, 0, iBytesRead);
                    msOut.Flush();
                } while (iBytesRead != 0);
                fsIn.Close();
                return msOut;
            }
            catch (Exception e)
            {
                throw e;
            }
        }		
	}
}
