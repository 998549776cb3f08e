/*
 * Renders one page of a document to an image for an HTTP response, or reports its page count, by
 * calling a native library through P/Invoke. renderImage reads the page, rotation, size and mode
 * from the current request's query values and falls back to defaults when they are missing or do
 * not parse. Each native session runs in the order oakBegin, then oakSetup and oakExport or
 * oakGetPageTotal, then oakEnd, with the handle from oakBegin passed to every later call. The
 * exported PNG is read back from a per-session temp folder, scaled to keep its aspect ratio,
 * optionally rotated and marked, written to the response as GIF, then deleted.
 */
using System.Runtime.InteropServices;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web;
using System.IO;
namespace QualaRix
{
	public class TIFFServerRender
	{
		
		/// <summary>
		/// Index values passed as nIndex to oakSetup; the render path uses only OUTDIR, PREFIX,
		/// IMAGETYPE, QUALITY, XDPI and YDPI.
		/// </summary>
		private const int oak_PROP_OUTDIR             =  1;
		private const int oak_PROP_PREFIX             =  2;
		private const int oak_PROP_PAGEZOOM           =  3;
		private const int oak_PROP_BGCOLOR            =  4;
		private const int oak_PROP_IMAGETYPE          =  5;
		private const int oak_PROP_BITCOUNT           =  6;
		private const int oak_PROP_XDPI               =  7;
		private const int oak_PROP_YDPI               =  8;
		private const int oak_PROP_QUALITY            =  9;
		private const int oak_PROP_COMPRESSION        = 10;
		private const int oak_PROP_MULTIPAGES         = 11;
		private const int oak_PROP_GRAYSCALE          = 12;
		private const int oak_PROP_XDIMENSIONS        = 13;
		private const int oak_PROP_YDIMENSIONS        = 14;
		private const int oak_PROP_OUTTEXT			  = 16;
		private const int oak_PROP_PAGECOUNT          = 20;
		private const int oak_PROP_PAGEHEIGHT         = 21;
		private const int oak_PROP_PAGEWIDTH          = 22;

		private const int oak_TIFF_COMPRESSION_NONE    = 0;
		private const int oak_TIFF_COMPRESSION_LZW     = 1;
		private const int oak_TIFF_COMPRESSION_JPEG    = 2;
		private const int oak_TIFF_COMPRESSION_PACKBITS= 3;
		private const int oak_TIFF_COMPRESSION_CCITTG4 = 4;
		private const int oak_TIFF_COMPRESSION_CCITTG3 = 5;
		private const int oak_TIFF_COMPRESSION_RLE     = 6;

		/// <summary>
		/// Image type codes passed as nValue with oak_PROP_IMAGETYPE; the render path asks for PNG,
		/// which matches the file name it later builds for the output.
		/// </summary>
		private const int oak_IMAGE_BMP               =1;
		private const int oak_IMAGE_EMF               =2;
		private const int oak_IMAGE_WMF               =3;
		private const int oak_IMAGE_JPG               =4;
		private const int oak_IMAGE_PNG               =5;
		private const int oak_IMAGE_GIF               =6;
		private const int oak_IMAGE_TIF               =7;
		private const int oak_IMAGE_PCX               =8;

		//oTIFFAPIDll 2.x setups
		private const int oak_IMAGE_JPEG              = oak_IMAGE_JPG;
		private const int oak_IMAGE_TIFF              = oak_IMAGE_TIF;

		/// <summary>
		/// Each native call's return is compared to RTN_OK; any other value is written to the
		/// response as RTN= plus the code, and the request ends.
		/// </summary>
		private const int RTN_OK                      = 1;
		private const int ERR_UNKNOWN                 = -99;       // Unknown error
		private const int ERR_OVER_MAXTHREADS         = -1;        // ERROR: more than 5 threads at the same time
		private const int ERR_FILE_UNEXIST            = -2;        // ERROR: File does not exist
		private const int ERR_FILE_DAMAGED            = -3;        // ERROR: File is damaged
		private const int ERR_FILE_RESTRICTED         = -4;        // ERROR: File is restricted, password is required
		
		/// <summary>
		/// oakBegin opens the file and returns a handle, negative on failure; that handle is what
		/// oakSetup, oakExport, oakGetPageTotal and oakEnd take as nHandle.
		/// </summary>
		[DllImport("pdf2image",EntryPoint="oakBegin" ,CallingConvention=CallingConvention.StdCall)]
		public static extern Int32 oakBegin(String lpFileName, String lpOwnerPw, String lpUserPw);
		[DllImport("pdf2image",EntryPoint="oakEnd" ,CallingConvention=CallingConvention.StdCall)]
		public static extern Int32 oakEnd(Int32 nHandle);
		[DllImport("pdf2image",EntryPoint="oakExport" ,CallingConvention=CallingConvention.StdCall)]
		public static extern Int32 oakExport(Int32 nHandle, Int32 nPageNo);
		[DllImport("pdf2image",EntryPoint="oakSetup" ,CallingConvention=CallingConvention.StdCall)]
		public static extern Int32 oakSetup(Int32 nHandle, Int32 nIndex, String lpValue, Int32 nValue, Int32 nOther);
		
		[DllImport("pdf2image",EntryPoint="oakGetPageTotal" ,CallingConvention=CallingConvention.StdCall)]
		public static extern Int32 oakGetPageTotal(Int32 nHandle, ref Int32 nValue);





		/// <summary>
		/// Converting the image to image file and store in a file stream
		/// </summary>
		public static void renderImage (string dpi_s, string resize_quality_s, string path, bool isLicensed)
		{		
			String strInFileName="";
			String strPC = "";
			String ssWI = "";
			String ssHI = "";
			Int32 iPN = 0;
			Int32 iRO = 0;
			Int32 iPageTotal = 0;

			// Clears anything already buffered so the response holds only the text or image
			// written below.
			HttpContext.Current.Response.Clear();
			
			// An empty or null path makes the file come from the FN request value, resolved by
			// docPath; otherwise path is used as given.
			if (path=="" || path==null)
				strInFileName = WelsavexTIFFServer.WelsavexTIFFServer.docPath(HttpContext.Current.Request["FN"].ToString());
			else
				strInFileName = path;

			
			if (HttpContext.Current.Request["PC"] != null)
			{
				strPC = HttpContext.Current.Request["PC"].ToString();
			}

			// PN and RO stay 0 when absent or not an integer, so a bad value renders page 0 with
			// no rotation rather than failing.
			if (HttpContext.Current.Request["PN"] != null)
			{
				try 
				{
				iPN = Int32.Parse(HttpContext.Current.Request["PN"]);
				}
				catch {}
			}
			if (HttpContext.Current.Request["RO"] != null)
			{
				try 
				{
					iRO = Int32.Parse(HttpContext.Current.Request["RO"]);
				}
				catch {}
			}
			// WI and HI stay as text here and are parsed only in the render branch, where an empty
			// or bad value counts as 0.
			if (HttpContext.Current.Request["WI"] != null)
			{
				ssWI = HttpContext.Current.Request["WI"];
			}
			if (HttpContext.Current.Request["HI"] != null)
			{
				ssHI = HttpContext.Current.Request["HI"];
			}



			Int32 iRTN = 0;
			Int32 hHandle = 0;

			// Image DPI?
			Int32 idpix = 150;
			// dpi_s is parsed as decimal and truncated, so "150.7" gives 150; a value that does
			// not parse keeps 150, and the same DPI goes to both axes.
			try
			{
				idpix = (Int32)decimal.Parse(dpi_s);
			}
			catch{}
			
			// Resize quility?
			Int32 iresizeq = 0;
			// resize_quality_s is a bit set read at the drawing step: bit 1 turns on high-quality
			// smoothing and bit 2 bicubic interpolation, so 3 enables both; 0 is the default.
			try
			{
				iresizeq = (Int32)decimal.Parse(resize_quality_s);
			}
			catch{}


			// PC=Y only asks for the page count and answers with script-like text; any other value
			// renders page PN as an image.
			if (strPC=="Y")
			{				
				hHandle = oakBegin(strInFileName, "", "");

				if (hHandle<0)
				{
					HttpContext.Current.Response.Write("oakBegin Failed:"+hHandle);
					HttpContext.Current.Response.End();
				}		
				
				// The handle is closed right after the count is read, before the result code is
				// checked, so no later call needs it.
				iRTN = oakGetPageTotal(hHandle,ref iPageTotal);
				oakEnd(hHandle);
				
				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}	

				HttpContext.Current.Response.ContentType = "text/html";
				HttpContext.Current.Response.Write("afPageCount="+iPageTotal+";isJPEGTIFF=0;");
				
			}
			else
			{
				String sExePath = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase.ToString();
				String sSiteBasePath = sExePath.Substring(sExePath.IndexOf("file:///")+8);
				sSiteBasePath = sSiteBasePath.Substring(0, sSiteBasePath.IndexOf("/bin/"));

				// Each session gets its own folder under temp, and TMP and TEMP for the whole
				// process are pointed at it before oakBegin runs.
				String sTempDir = sSiteBasePath+"/temp/"+HttpContext.Current.Session.SessionID+"\\";
				System.Environment.SetEnvironmentVariable("TMP", sTempDir, EnvironmentVariableTarget.Process);
				System.Environment.SetEnvironmentVariable("TEMP", sTempDir, EnvironmentVariableTarget.Process);
								
				hHandle = oakBegin(strInFileName, "", "");

				HttpContext.Current.Response.ContentType = "text/html";

				if (hHandle<0)
				{
					HttpContext.Current.Response.Write("oakBegin Failed:"+hHandle);
					HttpContext.Current.Response.End();
				}
		
				// The folder is made before OUTDIR is set, since the export writes its PNG there.
				if (!Directory.Exists(sTempDir))
				{
				// Try to create the directory.
					Directory.CreateDirectory(sTempDir);
				}

				iRTN = oakSetup(hHandle, oak_PROP_OUTDIR, sTempDir, 0, 0);
				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}	

				// The tmp prefix must match the file name built after the export.
				iRTN = oakSetup(hHandle, oak_PROP_PREFIX, "tmp", 0, 0);
				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}					

				iRTN = oakSetup(hHandle, oak_PROP_IMAGETYPE,  "", oak_IMAGE_PNG, 0);
				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}	

				iRTN = oakSetup(hHandle, oak_PROP_QUALITY,  "", 100, 0);
				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}	

				iRTN = oakSetup(hHandle, oak_PROP_XDPI,  "", idpix, 0);
				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}	
				
				iRTN = oakSetup(hHandle, oak_PROP_YDPI,  "", idpix, 0);
				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}	

				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}	

				// Writes page iPN as a PNG into the temp folder using the settings above.
				iRTN = oakExport( hHandle, iPN);
				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}
				
				iRTN = oakEnd(hHandle);
				if (iRTN != RTN_OK)
				{
					HttpContext.Current.Response.Write("RTN="+ iRTN);
					HttpContext.Current.Response.End();
				}											

				//png
				String imagefn = sTempDir + "\\tmp" + iPN.ToString().PadLeft(5, '0') + ".png";
												
				// The path is built from the tmp prefix and the page number padded to five digits,
				// so page 3 is read from tmp00003.png.
				FileStream s = new FileStream(imagefn, FileMode.Open, FileAccess.Read);

				//resize this picture - START
				Bitmap objBitmap = new Bitmap(s);
				
				int w = 0; //width
				try
				{
					w = (int)decimal.Parse(ssWI);
				}catch{}

				int h = 0; //height
				try
				{
					h = (int)decimal.Parse(ssHI);
				}catch{}

				if (w==0 && h==0) //neither given: the page's own size
					w = objBitmap.Width;

				// A missing side is scaled from the other in thousandths with integer math: for a
				// 1000x1500 page and WI=500, h = 1500*(500*1000/1000)/1000 = 750.
				if (w==0) //if width = 0 ...
					w = (objBitmap.Width*(h*1000/objBitmap.Height))/1000;

				if (h==0) //if height = 0 ...
					h = (objBitmap.Height*(w*1000/objBitmap.Width))/1000;

				double ratio = (double)objBitmap.Width/(double)objBitmap.Height;//original widht/original height
				double resizeRatio = (double)w/(double)h; //new widht/new height

				// When both sides are given, the width wins if the box is at least as wide as the
				// page, else the height; for 1000x1500 and a 400x400 request, 1.0 >= 0.667, so h
				// is recomputed as 600 from w=400.
				if (resizeRatio >= ratio)
					h = (objBitmap.Height*(w*1000/objBitmap.Width))/1000; //checked
				else
					w = (objBitmap.Width*(h*1000/objBitmap.Height))/1000;

				Image imgPhotoOrigin = objBitmap;
		
				// The page is redrawn into a new bitmap of the final size; objBitmap now names the
				// scaled copy and imgPhotoOrigin the decoded page.
				objBitmap = new Bitmap(w, h);

				Graphics grPhoto = Graphics.FromImage(objBitmap);
				
				if ((iresizeq & 1) == 1) 
					grPhoto.SmoothingMode = SmoothingMode.HighQuality;
				
				if ((iresizeq & 2) == 2) 
					grPhoto.InterpolationMode = InterpolationMode.HighQualityBicubic;

				grPhoto.DrawImage(imgPhotoOrigin, 0, 0, objBitmap.Width, objBitmap.Height);

				// The decoded page is disposed before its stream, as a bitmap loaded from a stream
				// uses it for its lifetime.
				imgPhotoOrigin.Dispose();
				
				s.Dispose();
				
				//resize this picture - END

				//rotate the image file - START
				if (iRO == 90)
					objBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
				else if (iRO == 180)
					objBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
				else if (iRO == 270)
					objBitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
				
				//rotate the image file - END

				if (isLicensed==false) 
				{
					
					//watermark hi-res picture - START
					// for drawing on image, must use the following objects
					Graphics objGraphic = Graphics.FromImage(objBitmap);
					// Without a license the text is drawn in black at (2, 15) after rotation, so
					// it sits at the top left of the final image.
					String objString = "Welsavex Evaluation";
					Font objFont = new Font("Arial", 16, FontStyle.Bold);
					int intX1 = 2;
					int intY1 = 15;

					objGraphic.DrawString(objString, objFont, Brushes.Black, (float)intX1, (float)intY1);

					//watermark hi-res picture - END
				}

				//fire to browser - START
				HttpContext.Current.Response.ContentType = "image/gif";
				// The image is sent as GIF although the library exported PNG; the rotation above
				// applied only for RO of exactly 90, 180 or 270, and 90 or 270 swap the scaled
				// width and height.
				objBitmap.Save(HttpContext.Current.Response.OutputStream, 
					System.Drawing.Imaging.ImageFormat.Gif);
				objBitmap.Dispose();
				grPhoto.Dispose();

				// The temp PNG is removed once the response image is written, so the next request
				// for the same page exports it again.
				File.Delete(imagefn);
			}

	
		}



	}
}
