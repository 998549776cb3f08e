/*
 * Serves two kinds of request against one multi-page TIFF. A zone request crops a rectangle, given
 * in percentages, from one page and passes the crop to the CUSTOM backend. A save request splits
 * the TIFF into one or more new documents from per-document page lists and applies per-page
 * rotations. It re-encodes each document as a multi-frame TIFF in memory, cuts the matching
 * annotation XML out for each, optionally archives the originals, and writes everything locally or
 * through the backend. The session values ts_net_backend, lock_editdoc and edit_arch_folder choose
 * the image source and target, the locking and the archiving.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace gdi
{
	public class WebForm1 : System.Web.UI.Page
	{
		/// <summary>
		/// Index of the last new document, which equals the number of '|' separators in PS.
		/// Page_Load sets it before doSave reads it; for example, PS "1,2|3" gives 1, meaning two
		/// documents.
		/// </summary>
		int docCount = 0;

		private WelsavexTIFFServer.WelsavexTIFFServer t;			

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// ZSX alone selects zone capture; a save needs both PS and RS, and a request with
			// neither writes nothing.
			if (Request["ZSX"] != null)
			{
				doZone();
			}
			else if (Request["PS"] != null && Request["RS"] != null)
			{
				// PS: the new documents' pages, a comma list each, separated by '|'; RS: a rotation code a page
				string[] MDPages = Request["PS"].Split('|');
				// For example, "1,2|3,4,5" splits into two entries, so docCount is 1.
				docCount = MDPages.Length - 1;
				if (((string)Session["lock_editdoc"] == "true") && ((string)Session["ts_net_backend"] == "CUSTOM"))
				{
					SolraTro.SolraTro.Lock(WelsavexTIFFServer.WelsavexTIFFServer.docPath(Request["FN"]));
				}
				// Replacing '|' with ',' flattens every document's pages into one list, whose
				// positions match the RS entries. For "1,2|3", RS needs three codes, one each for
				// pages 1, 2 and 3.
				doSave(WelsavexTIFFServer.WelsavexTIFFServer.docPath(Request["FN"]), Request["PS"].Replace('|', ',').Split(','), Request["RS"].Split(','), MDPages);
			}
		}

		/// <summary>
		/// Here PS is a single 1-based page number, and ZSX/ZSY and ZEX/ZEY are the start and end
		/// corners as percentages of page width and height.
		/// </summary>
		private void doZone()
		{
			string FileName=WelsavexTIFFServer.WelsavexTIFFServer.docPath(Request["FN"]);
			string PageSequence=Request["PS"];

			string ZSX=Request["ZSX"];
			string ZEX=Request["ZEX"];
			string ZSY=Request["ZSY"];
			string ZEY=Request["ZEY"];

			System.Drawing.Image TIFFImage = null;
			System.Drawing.Imaging.FrameDimension fd;
			System.IO.FileStream fs=new System.IO.FileStream(FileName,System.IO.FileMode.Open,System.IO.FileAccess.Read);

			if (((string)Session["ts_net_backend"])=="CUSTOM")
			{					
				TIFFImage = System.Drawing.Image.FromStream (SolraTro.SolraTro.GetStream (FileName));
			}
			else
			{
				TIFFImage=System.Drawing.Image.FromStream(fs);
			}
			fd= new System.Drawing.Imaging.FrameDimension(TIFFImage.FrameDimensionsList[0]);				
			// Subtracting 1 turns the 1-based page number into the frame index along the image's
			// first frame dimension.
			TIFFImage.SelectActiveFrame(fd,int.Parse(PageSequence)-1);
			
			double y=TIFFImage.Height;
			double x=TIFFImage.Width;			

			double iZSX=double.Parse(ZSX);
			double iZSY=double.Parse(ZSY);

			double iZEX=double.Parse(ZEX);
			double iZEY=double.Parse(ZEY);
			
			// For example, a page 2000 pixels wide with ZSX 10 and ZEX 60 gives ix1 200 and ix2
			// 1200, so the crop is 1000 pixels wide.
			double ix1=(x*iZSX)/100;
			double iy1=(y*iZSY)/100;
			
			double ix2=(x*iZEX)/100;
			double iy2=(y*iZEY)/100;

			// The sizes are truncated to int; if an end percentage does not exceed its start, the
			// width or height is zero or negative and the Bitmap constructor throws
			// ArgumentException.
			int cw=(int)(ix2-ix1);
			int ch=(int)(iy2-iy1);
			
			System.Drawing.Bitmap CappedImage=new System.Drawing.Bitmap(cw,ch);
			
			System.Drawing.Graphics gObject=System.Drawing.Graphics.FromImage(CappedImage);
			
			// Copies an unscaled source rectangle, of the crop's size and starting at (ix1, iy1),
			// to the bitmap's origin.
			gObject.DrawImage(TIFFImage,new System.Drawing.Rectangle(0, 0, CappedImage.Width, CappedImage.Height),(int)ix1,(int)iy1, CappedImage.Width, CappedImage.Height,System.Drawing.GraphicsUnit.Pixel);

			System.IO.MemoryStream msCappedImage=new System.IO.MemoryStream();
			CappedImage.Save(msCappedImage,System.Drawing.Imaging.ImageFormat.Tiff);

			TIFFImage.Dispose();						
			CappedImage.Dispose();			
			gObject.Dispose();			
			fs.Close();

			// The backend's result picks the script: success hides the "zoom" element in frame
			// atf001 and calls doCapZoneGrey in atf003, while failure shows an alert.
			if (SolraTro.SolraTro.SetZonedImage (FileName,msCappedImage))
			{
				Response.Write ("<SCRIPT>\tvar z=parent.atf001.document.getElementById(\"zoom\");z.style.visibility=\"hidden\";parent.atf003.doCapZoneGrey();</SCRIPT>");
			}
			else
			{
				Response.Write ("<SCRIPT>alert(\"An error occurred while capturing the selected zone\")</SCRIPT>");
			}
		}

		private void doSave(string TIFFFileName,string[] pagesSplit,string[] rotationsSplit,string[] MDPages)
		{
			WelsavexTIFFServerAudit.TIFFServerAudit.logAction("SAVEEDIT");
			
			// These diagnostic writes go into the same response as the closing script.
			Response.Write ("DOCCOUNT="+docCount);
			for(int X=0;X<=docCount;X++)
			{
				Response.Write ("<BR>Document #"+X+" has Pages : ");
				Response.Write (MDPages[X]);
			}

			//save the edited TIFF
			System.IO.FileStream fs=new System.IO.FileStream(TIFFFileName,System.IO.FileMode.Open,System.IO.FileAccess.Read);
			
			//save the edited annotations				
			string AnFile=TIFFFileName.Substring(0,TIFFFileName.LastIndexOf("."))+"_ann.xml";
			Response.Write ("Anfile="+AnFile);

			// One slot per new document, indexed like MDPages.
			string[] AnnotationStrings=new string[docCount+1];
			System.IO.MemoryStream[] TIFFStreams=new System.IO.MemoryStream[docCount+1];
			
			int c;
			System.Drawing.Image multiimg = null;
			System.Drawing.Image newImage = null;
			System.Drawing.Imaging.FrameDimension fd;
			if (((string)Session["ts_net_backend"])=="CUSTOM")
			{
				multiimg=System.Drawing.Image.FromStream (SolraTro.SolraTro.GetStream (TIFFFileName));
			}
			else
			{
				multiimg=System.Drawing.Image.FromStream(fs);
			}
			fd= new System.Drawing.Imaging.FrameDimension(multiimg.FrameDimensionsList[0]);
			// This frame count feeds only the diagnostic line; inside the loop c is reused as the
			// current document's page count.
			c=multiimg.GetFrameCount(fd);
			fs.Close();
			multiimg.Dispose();

			Response.Write ("<BR>Pages="+c);

			// Get an ImageCodecInfo object that represents the TIFF codec.					
			System.Drawing.Imaging.ImageCodecInfo myCodecInfo=GetEncoderInfo("image/tiff");


			// Create an Encoder object based on the GUID for the SaveFlag parameter category.
			System.Drawing.Imaging.Encoder myEncoder;
			
			// SaveFlag drives the GDI+ multi-frame sequence in Param[0]: MultiFrame for the first
			// Save, FrameDimensionPage for each SaveAdd, and Flush to finish. Param[1] holds the
			// compression.
			myEncoder=System.Drawing.Imaging.Encoder.SaveFlag;
			

			// Create an EncoderParameters object that has two EncoderParameter objects.
			System.Drawing.Imaging.EncoderParameters myEncoderParameters=new System.Drawing.Imaging.EncoderParameters(2);


			//Write out the new pages first...
			int AnoffSet=0;

			// Each pass reopens the source. multiimg holds the document's first page and becomes
			// the encoder target, while newImage is reloaded for each later page.
			for(int X=0;X<=docCount;X++)
			{		
				Response.Write ("<BR>DOC="+X);
				
				TIFFStreams[X]=new System.IO.MemoryStream();

				Response.Write ("<BR>**0");
				myEncoderParameters.Param[0]= new System.Drawing.Imaging.EncoderParameter(myEncoder,(long)System.Drawing.Imaging.EncoderValue.MultiFrame);
				
				Response.Write ("<BR>**1");
				int CurrentPage;
				fs=new System.IO.FileStream(TIFFFileName,System.IO.FileMode.Open,System.IO.FileAccess.Read);				
				if (((string)Session["ts_net_backend"])=="CUSTOM")
				{
					multiimg=System.Drawing.Image.FromStream (SolraTro.SolraTro.GetStream (TIFFFileName));
					newImage = System.Drawing.Image.FromStream (SolraTro.SolraTro.GetStream (TIFFFileName));
				}
				else
				{
					multiimg=System.Drawing.Image.FromStream(fs);								
					newImage=System.Drawing.Image.FromStream(fs);
				}				
				
				CurrentPage=0;
				
				// The first entry must be a page number, because it is parsed with int.Parse.
				string[] docPages=MDPages[X].Split(',');
				Response.Write ("<BR>**2");
				Response.Write ("<BR>PS#="+docPages.Length);
				c=docPages.Length;				
								
				Response.Write ("<BR>Selecting "+int.Parse(docPages[CurrentPage])+" ");
				multiimg.SelectActiveFrame(fd,int.Parse(docPages[CurrentPage])-1);
				Response.Write ("<BR>**3");

				// The first page's pixel format sets the compression for the whole document: 1bpp
				// gets CCITT4 and any other format gets LZW.
				if(multiimg.PixelFormat==System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
				{
					myEncoderParameters.Param[1] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Compression,(long)System.Drawing.Imaging.EncoderValue.CompressionCCITT4);	
				}
				else
				{
					myEncoderParameters.Param[1] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Compression,(long)System.Drawing.Imaging.EncoderValue.CompressionLZW);
				}
					
				// Rotation codes are "1" for 90, "2" for 180 and "3" for 270 degrees clockwise,
				// and any other value leaves the page as it is. CurrentPage+AnoffSet is the page's
				// position in the flattened RS list.
				if(rotationsSplit[CurrentPage+AnoffSet]!="0")
				{
					//rotate this outut based on the newrotations page..
					if(rotationsSplit[CurrentPage+AnoffSet]=="1")
						multiimg.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
					if(rotationsSplit[CurrentPage+AnoffSet]=="2")
						multiimg.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
					if(rotationsSplit[CurrentPage+AnoffSet]=="3")
						multiimg.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);


					Response.Write ("<BR>P="+CurrentPage+","+rotationsSplit[CurrentPage]);
					multiimg.Save (TIFFStreams[X],myCodecInfo,myEncoderParameters);
				}
				else
				{
					Response.Write ("<BR>Z="+CurrentPage+","+rotationsSplit[CurrentPage]);
					multiimg.Save (TIFFStreams[X],myCodecInfo,myEncoderParameters);
				}

				myEncoderParameters.Param[0]= new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag,(long)System.Drawing.Imaging.EncoderValue.FrameDimensionPage);

				// Entries of "X" write no page but still advance CurrentPage, so they consume a
				// rotation code. With "3,X,5", page 5 reads rotationsSplit[AnoffSet+2].
				for(CurrentPage = 1 ; CurrentPage < c ; CurrentPage++)
				{
					if(docPages[CurrentPage]=="X")
					{
						Response.Write ("<BR>");
					}
					else
					{
						// Reloading gives a fresh image for each page, so an earlier RotateFlip
						// does not carry over.
						newImage.Dispose();
						if (((string)Session["ts_net_backend"])=="CUSTOM")
						{
							newImage=System.Drawing.Image.FromStream (SolraTro.SolraTro.GetStream (TIFFFileName));
						}
						else
						{
							newImage=System.Drawing.Image.FromStream(fs);
						}
						Response.Write ("<BR>Selecting (IN) "+int.Parse(docPages[CurrentPage])+" ");


						newImage.SelectActiveFrame(fd,int.Parse(docPages[CurrentPage])-1);

						if(rotationsSplit[CurrentPage+AnoffSet]=="1")
							newImage.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
						if(rotationsSplit[CurrentPage+AnoffSet]=="2")
							newImage.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);					
						if(rotationsSplit[CurrentPage+AnoffSet]=="3")					
							newImage.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);					
								

						// Appends newImage's active frame as the next page of the stream that
						// multiimg.Save started.
						multiimg.SaveAdd(newImage,myEncoderParameters);
						
					}
				}

				// Flush closes the multi-frame encoding; until it runs, TIFFStreams[X] does not
				// hold a finished TIFF.
				myEncoderParameters.Param[0]= new System.Drawing.Imaging.EncoderParameter(myEncoder,(long)System.Drawing.Imaging.EncoderValue.Flush);
				multiimg.SaveAdd(myEncoderParameters);

				multiimg.Dispose();
				newImage.Dispose();
				fs.Close();


				AnnotationStrings[X]=SplitAnnotations(AnFile,MDPages[X]);
				// After the loop, CurrentPage equals c, including when c is 1. So for "1,2|3"
				// AnoffSet becomes 2, and document 1's first page reads rotationsSplit[2].
				AnoffSet=AnoffSet+CurrentPage;
		
				System.GC.Collect();
			}

			// Runs before the files are overwritten, so the archive holds the pre-edit TIFF and
			// annotations.
			if((string)Session["edit_arch_folder"]!="")
			{
				doArchive(TIFFFileName,AnFile);
			}

			
			// CUSTOM hands every stream and annotation string to the backend; otherwise they are
			// written next to the source file.
			if (((string)Session["ts_net_backend"])=="CUSTOM")
			{
				SolraTro.SolraTro.SaveEditedImages (TIFFFileName,TIFFStreams,AnFile,AnnotationStrings);
			}
			else
			{
				SaveEditedImages(TIFFFileName,TIFFStreams,AnFile,AnnotationStrings);
			}

			//unlock
			if(((string)Session["lock_editdoc"]=="true") && ((string)Session["ts_net_backend"]=="CUSTOM"))
			{
				SolraTro.SolraTro.UnLock (TIFFFileName);
			}

			// Hides the progress element, shows message 1019, and reloads the grandparent frame
			// with "EDIT" replaced by "SHOW" in its URL.
			Response.Write ("<SCRIPT>parent.parent.atf006.document.all.progress.style.visibility='hidden';parent.tsMessage(1019,\"\",\"\");parent.parent.location=(parent.parent.location+'').replace(\"EDIT\",\"SHOW\");</SCRIPT>");
	
		}

		private bool Lock(string FileName)
		{
			return true;			
		}			

		private void UnLock(string FileName)
		{		
		}

		/// <summary>
		/// Collects each annot_page block whose page attribute is in Pages and renumbers it to its
		/// 1-based position in that list; for Pages "4,7", a block with page='7' becomes page='2'.
		/// The result is wrapped in a ts_annot root, or is an empty string when no page matches or
		/// no file exists.
		/// </summary>
		private string SplitAnnotations(string AnnotationFileName, string Pages)
		{			
			bool pagesWithAnnotations=false;

			string[] pageSplit=Pages.Split(',');

			string FirstString="<?xml version=\"1.0\" encoding=\"ISO8859-1\" ?>\n<ts_annot>\n";
			string LastString="</ts_annot>";
			
			// With this trailing comma and the leading comma added below, the search looks for
			// ",7," inside ",4,7,", so page 1 cannot match inside 17.
			Pages+=",";
		
			if(System.IO.File.Exists(AnnotationFileName))
			{
				System.IO.StreamReader anfile=System.IO.File.OpenText(AnnotationFileName);

				string line;
				
				string results="";
				while ((line=anfile.ReadLine())!=null)
				{
					results=results+line+'\n';
				}
				anfile.Close();

				//CUSTOM REPOSITORY
				if (((string)Session["ts_net_backend"])=="CUSTOM")
				{					
					// Backend text replaces the file text, but only after the local annotation
					// file has been found.
					results=SolraTro.SolraTro.GetAnnotations (AnnotationFileName);
				}

			
				int index=0, ApIndex=0;
				string onesetofAp="";
				string pageAnnotations="";
				while(true)
				{			
					index=results.IndexOf("<annot_page",ApIndex);


					if(index<0)break;

					ApIndex=results.IndexOf("</annot_page",index+1);
					
					// 13 is the length of "</annot_page>", so the block includes its closing tag.
					onesetofAp=results.Substring(index,ApIndex-index+13);
					
					// tag[1] is the text inside the block's first pair of single quotes, which is
					// taken as the page number.
					string[] tag=onesetofAp.Split('\'');				

					Response.Write ("<BR>PAGE="+tag[1]);

					if((","+Pages).IndexOf(","+tag[1]+",")>=0)
					{
						pagesWithAnnotations=true;
						for(int i = 0;i<pageSplit.Length;i++)
						{
							if(pageSplit[i]==tag[1])
							{
								onesetofAp=onesetofAp.Replace("page='"+tag[1]+"'","page='"+(i+1)+"'");
								pageAnnotations+=onesetofAp;
							}					
						}
					}
				}		

				// An empty string tells SaveEditedImages to write no annotation file for this
				// document.
				if(pagesWithAnnotations)
				{		
					Response.Write ("<BR>PAGES "+Pages+" does have annotations");
					Response.Write ("<BR><TEXTAREA ROWS=20 COLS=40>"+FirstString+pageAnnotations+LastString+"</TEXTAREA>");

					return FirstString+pageAnnotations+LastString;
				}
				else
				{
					Response.Write ("<BR>PAGES "+Pages+" does NOT have annotations");
					return "";
				}

			}			
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Document 0 overwrites the original file; document s goes to the same name with "_s"
		/// added, so a.tif gives a_1.tif. Annotation names are cut at the last '_', so a_ann.xml
		/// gives a_1_ann.xml.
		/// </summary>
		private void SaveEditedImages(string TIFFFileName,System.IO.MemoryStream[] TIFFStreams,string AnnotationFileName, string[] AnnotationStrings)
		{												


			//multiple documents
			int Docs=TIFFStreams.Length;						
			for(int s=0;s<Docs;s++)
			{
				System.IO.FileStream tiffs;
				if(s==0)//Save the main document as the same name
					tiffs=System.IO.File.Create(TIFFFileName);								
				else
					tiffs=System.IO.File.Create(TIFFFileName.Substring(0,TIFFFileName.LastIndexOf("."))+"_"+s+".tif");

				System.IO.BinaryWriter dbinfile=new System.IO.BinaryWriter(tiffs);
				int length=(int)TIFFStreams[s].Length;
				// GetBuffer returns the stream's whole backing array, which can be longer than the
				// data, so only Length bytes are written.
				byte[] finarr=TIFFStreams[s].GetBuffer();										
				
				dbinfile.Write(finarr,0,length);

				dbinfile.Close();
				tiffs.Close();

				//write out the new annotations...
				if(AnnotationStrings[s]!="")
				{
					if(s==0)
						tiffs=System.IO.File.Create(AnnotationFileName);
					else
						tiffs=System.IO.File.Create(AnnotationFileName.Substring(0,AnnotationFileName.LastIndexOf("_"))+"_"+s+"_ann.xml");
					System.IO.TextWriter outfile=new System.IO.StreamWriter(tiffs);					
					outfile.Write(AnnotationStrings[s]);
					outfile.Close();
					tiffs.Close();
				}
			}
		}

		
		private void doArchive(string TIFFFileName,string AnnotationFileName)
		{
			DateTime dt=System.DateTime.UtcNow;

			// The tick count is joined to the file name with no separator, so D:\arc, ticks 123
			// and a.tif give D:\arc\123a.tif.
			string ArcFolder=Session["edit_arch_folder"]+"\\"+dt.Ticks.ToString();
			string TName=ArcFolder+TIFFFileName.Substring(TIFFFileName.LastIndexOf("\\")+1);
			string AName=ArcFolder+AnnotationFileName.Substring(AnnotationFileName.LastIndexOf("\\")+1);			

			//move the tiff
			System.IO.File.Copy(TIFFFileName,TName);
			
			//write out the new annotations...
			if(System.IO.File.Exists(AnnotationFileName))
			{
				System.IO.File.Copy(AnnotationFileName,AName);
			}
		}

		/// <summary>
		/// Returns the first installed encoder whose MimeType matches exactly, or null if none
		/// does.
		/// </summary>
		private static System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(String mimeType)
		{
			int j;
			System.Drawing.Imaging.ImageCodecInfo[] encoders;
			encoders =System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
			for(j = 0; j < encoders.Length; ++j)
			{
				if(encoders[j].MimeType == mimeType)
					return encoders[j];
			}
			return null;
		}
		#region Web Form Designer generated code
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
	}
}
