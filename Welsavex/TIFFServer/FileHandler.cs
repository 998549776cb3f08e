using System;
using System.Web;
using System.IO;

namespace Welsavex.TIFFServer
{
    /// <summary>
    /// Streams the file at the request path to the response in 4096-byte chunks through a chain of
    /// asynchronous reads, blocking the request thread until the chain ends.
    /// </summary>
    public class FileHandler : IHttpHandler
    {
        /// <summary>
        /// Sets both the size of each read chunk and the FileStream's internal buffer size.
        /// </summary>
        private const int RD_BUFFER_SIZE = 4096;
        private HttpResponse Response;
        private HttpRequest Request;
        
        public void ProcessRequest(HttpContext ctx)
        {
            Response = ctx.Response;
            Request = ctx.Request;
            
            string FilePath = Request.FilePath;
            
            // This heading is written before any file bytes, so it comes ahead of the file content
            // in the same response body.
            Response.Write("<html><body><h2>File <i>" +
                HttpUtility.HtmlEncode(Request.FilePath) + "</i></h2></body></html>");

            if (FilePath != null)
            {
                String strPath = Request.MapPath(FilePath);
                FileStream strm = null;
                try
                {
                    // The final true opens the stream for asynchronous I/O, which the BeginRead
                    // chain uses.
                    strm = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.Read, RD_BUFFER_SIZE, true);
                }
                catch (FileNotFoundException)
                {
                    // Only a missing file is handled here, and this message follows the heading
                    // already written.
                    Response.Write("<html><body><h2>File <i>" +
                           HttpUtility.HtmlEncode(Request.FilePath) + "</i> not exists!</h2></body></html>");
                    return;
                }


                // rd carries the buffer, the stream and the completion event from one ReadCallback
                // to the next.
                StateObject rd = new StateObject();
                rd.fs = strm;
                rd.bs = new Byte[RD_BUFFER_SIZE];
                rd.done = new System.Threading.ManualResetEvent(false);
                strm.BeginRead(rd.bs, 0, RD_BUFFER_SIZE, new AsyncCallback(ReadCallback), rd);
                // The request ends once ReadCallback has written the last chunk.
                rd.done.WaitOne();
            }
        }

        public bool IsReusable
        {
            get
            {
                // Response and Request are per-request fields, kept until the last chunk is written.
                return false;
            }
        }

        /// <summary>
        /// A read of zero bytes means end of file, so the stream is closed and the waiting request
        /// thread is released; otherwise the chunk is written and the same buffer is refilled only
        /// after that write returns.
        /// </summary>
        public void ReadCallback(IAsyncResult asyncResult)
        {
            StateObject rd = (StateObject)asyncResult.AsyncState;
            FileStream strm = rd.fs;

            int nRead = strm.EndRead(asyncResult);
            if (nRead == 0)
            {
                strm.Close();
                rd.done.Set();
                return;
            }

            // Only nRead bytes are written, because the last chunk is usually shorter than the
            // buffer.
            Response.OutputStream.Write(rd.bs, 0, nRead);
            strm.BeginRead(rd.bs, 0, RD_BUFFER_SIZE,
                   new AsyncCallback(ReadCallback), rd);
        }


        public class StateObject
        {

            public byte[] bs;
            public FileStream fs;
            public System.Threading.ManualResetEvent done;
        }


    }

}
