/*
 * Adapts one HTTP exchange to ASP.NET: a SimpleWorkerRequest whose overrides read request data
 * from, and write response data to, an IWWWServSess. Process runs the request through HttpRuntime
 * on the calling thread, recording that thread so Abort can abort it and CheckThreadID can reject
 * thread-tagged calls made from elsewhere. Each forwarding method stores the exception message and
 * its own name in Error and ErrorInfo before rethrowing, so after Process returns the caller can
 * read the latest failure. Pages find the current instance through GetHostingRequest and get
 * lazily created TIIdentity and Session wrappers from it.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.Hosting;
using TrafInsp;

namespace TIAspNet
{
    class Request : SimpleWorkerRequest
    {
        private Host _host;

        private IWWWServSess _wwwSess;
        /// <summary>
        /// Set by the first successful data send or flush and never cleared; HeadersSent reports
        /// it.
        /// </summary>
        private bool _headersSent;
        /// <summary>
        /// Set only after the session's CloseRequest succeeds; IsClientConnected reports its
        /// negation.
        /// </summary>
        private bool _closeRequest;
        /// <summary>
        /// Built on the first GetUnknownRequestHeaders call and reused; stays null when there are
        /// no headers, so the session is asked again each time.
        /// </summary>
        private String[][] _unknownRequestHeaders;

        /// <summary>
        /// Thread that entered Process; Abort targets it and only sets the flag while it is still
        /// null.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Set by Abort before the thread is aborted, so the catch in Process can tell an
        /// abort-caused exception from a real failure.
        /// </summary>
        private bool aborted = false;
        /// <summary>
        /// Managed id of the thread running Process, which CheckThreadID compares against; 0 until
        /// Process starts.
        /// </summary>
        public int ThreadID = 0;
        /// <summary>
        /// Error and ErrorInfo hold the message and method name of the most recent failure; a later
        /// failure overwrites both.
        /// </summary>
        public string Error;
        public string ErrorInfo;

        /// <summary>
        /// Both are created on first request and reused for the rest of this request.
        /// </summary>
        TrafInsp.TIIdentity auth = null;
        Session session = null;

        /// <summary>
        /// Empty page and query and a null writer go to the base because the request and response
        /// members that would use them are overridden to use the session.
        /// </summary>
        public Request(Host host, IWWWServSess wwwSess) : base(string.Empty, string.Empty, null)
        {
            _host = host;
            _wwwSess = wwwSess;
        }

        public void Process(out bool Aborted, out int ThreadID)
        {
            // Recorded before processing so the out ThreadID is set even if processing fails, and
            // so Abort and CheckThreadID have a thread to refer to.
            thread = Thread.CurrentThread;
            this.ThreadID = thread.ManagedThreadId;
            ThreadID = this.ThreadID;
                
            try
            {
                HttpRuntime.ProcessRequest(this);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                // A socket failure is recorded rather than rethrown, so the caller sees a normal
                // return with Error set.
                Error = e.Message;
                ErrorInfo = "Request()";
            }
            catch (Exception e) 
            {
                // Only exceptions caused by Abort are swallowed, the abort itself is reset so that it
                // is not raised again; any other failure still reaches the caller.
                if (!aborted) throw;
                // A ThreadAbortException is raised again at the end of the catch unless reset;
                // other exception types seen after Abort need no reset.
                if (e is ThreadAbortException) Thread.ResetAbort();
            }
            // True exactly when Abort was called, whether or not processing threw.
            Aborted = aborted;
        }

        /// <summary>
        /// Meant to be called from another thread to stop a running request. The flag must be set
        /// before Thread.Abort so Process's catch sees it when the abort exception arrives.
        /// </summary>
        public void Abort()
        {
            aborted = true;
            if (thread != null) thread.Abort();
        }

        /// <summary>
        /// Returns the current thread's managed id, or throws if it is not the id Process recorded.
        /// Example: Process recorded 12 and a call arrives on thread 15, so the message reads "Req
        /// 15, In sess 12".
        /// </summary>
        internal int CheckThreadID()
        {
            int id = Thread.CurrentThread.ManagedThreadId;
            if (id != this.ThreadID) throw new Exception(
                    string.Format("Error in TIAspNet.Request match ThreadID. Req {0}, In sess {1}", id, this.ThreadID));
            return id;
        }

        /// <summary>
        /// The thread check runs inside the try, so a call from a wrong thread is recorded as a
        /// RequestAPI() failure like any session error.
        /// </summary>
        public ITrafInspAdmin RequestAPI()
        {
            try
            {
                return _wwwSess.RequestAPI(CheckThreadID());
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "RequestAPI()";
                throw;
            }
        }

        public void ElevatePerm(IPermissions Perm)
        {
            try
            {
                _wwwSess.ElevatePerm(Perm);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "ElevatePerm()";
                throw;
            }
        }

        public void Logoff(bool PromptReq)
        {
            try
            {
                _wwwSess.Logoff(PromptReq);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "Logoff()";
                throw;
            }
        }


        public bool TraceEnabled()
        {
            try
            {
                return _wwwSess.TraceEnabled();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "TraceEnabled()";
                throw;
            }
        }

        public void Trace(string trace)
        {
            try
            {
                // Like RequestAPI, a call from a thread other than the request's fails before it
                // reaches the session.
                _wwwSess.Trace(trace, CheckThreadID());
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "Trace()";
                throw;
            }
        }

        /// <summary>
        /// This and the following overrides answer ASP.NET's questions straight from the session
        /// with no caching, so each call reaches the session again.
        /// </summary>
        public override string GetProtocol()
        {
            try
            {
                return _wwwSess.GetProtocol();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetProtocol()";
                throw;
            }
        }

        public override bool IsSecure()
        {
            try
            {
                return _wwwSess.IsSecure();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "IsSecure()";
                throw;
            }
        }

        public override string GetUriPath()
        {
            try
            {
                return _wwwSess.GetUriPath();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetUriPath()";
                throw;
            }
        }

        public override string GetQueryString()
        {
            try
            {
                return _wwwSess.GetQueryString();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetQueryString()";
                throw;
            }
        }

        public override byte[] GetQueryStringRawBytes()
        {
            try
            {
                byte[] bytes = _wwwSess.GetQueryStringRawBytes();

                // A null from the session becomes an empty array, so this override never returns
                // null.
                if (bytes == null)
                    return new byte[0];

                return bytes;
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetQueryStringRawBytes()";
                throw;
            }
        }

        public override string GetRawUrl()
        {
            try
            {
                return _wwwSess.GetRawUrl();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetRawUrl()";
                throw;
            }
        }

        public override string GetHttpVerbName()
        {
            try
            {
                return _wwwSess.GetHttpVerbName();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetHttpVerbName()";
                throw;
            }
        }

        public override string GetHttpVersion()
        {
            try
            {
                return _wwwSess.GetHttpVersion();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetHttpVersion()";
                throw;
            }
        }

        public override string GetRemoteAddress()
        {
            try
            {
                return _wwwSess.GetRemoteAddress();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetRemoteAddress()";
                throw;
            }
        }

        public override int GetRemotePort()
        {
            try
            {
                return _wwwSess.GetRemotePort();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetRemotePort()";
                throw;
            }
        }

        public override string GetRemoteName()
        {
            try
            {
                return _wwwSess.GetRemoteName();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetRemoteName()";
                throw;
            }
        }

        public override string GetLocalAddress()
        {
            try
            {
                return _wwwSess.GetLocalAddress();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetLocalAddress()";
                throw;
            }
        }

        public override int GetLocalPort()
        {
            try
            {
                return _wwwSess.GetLocalPort();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetLocalPort()";
                throw;
            }
        }

        public override string GetServerName()
        {
            try
            {
                return _wwwSess.GetServerName();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetServerName()";
                throw;
            }
        }

        public override string GetFilePath()
        {
            try
            {
                return _wwwSess.GetFilePath();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetFilePath()";
                throw;
            }
        }

        public override string GetFilePathTranslated()
        {
            try
            {
                return _wwwSess.GetFilePathTranslated();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetFilePathTranslated()";
                throw;
            }
        }

        public override string GetPathInfo()
        {
            try
            {
                return _wwwSess.GetPathInfo();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetPathInfo()";
                throw;
            }
        }

        public override string GetAppPath()
        {
            try
            {
                return _wwwSess.GetAppPath();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetAppPath()";
                throw;
            }
        }

        public override string GetAppPathTranslated()
        {
            try
            {
                return _wwwSess.GetAppPathTranslated();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetAppPathTranslated()";
                throw;
            }
        }

        public override byte[] GetPreloadedEntityBody()
        {
            try
            {
                return _wwwSess.GetPreloadedEntityBody();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetPreloadedEntityBody()";
                throw;
            }
        }

        public override bool IsEntireEntityBodyIsPreloaded()
        {
            try
            {
                return _wwwSess.IsEntireEntityBodyIsPreloaded();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "IsEntireEntityBodyIsPreloaded()";
                throw;
            }
        }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            try
            {
                return _wwwSess.ReadEntityBody(buffer, size);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "ReadEntityBody()";
                throw;
            }
        }

        /// <summary>
        /// index is ASP.NET's known request header index, passed through unchanged.
        /// </summary>
        public override string GetKnownRequestHeader(int index)
        {
            try
            {
                return _wwwSess.GetKnownRequestHeader(index);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetKnownRequestHeader()";
                throw;
            }
        }

        public override string GetUnknownRequestHeader(string name)
        {
            try
            {
                return _wwwSess.GetUnknownRequestHeader(name);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetUnknownRequestHeader()";
                throw;
            }
        }

        /// <summary>
        /// Fills the cache once: the array is sized from the session's count, then filled by asking
        /// for index 0, 1, 2 and so on until the session returns false. Example: count 2 with pairs
        /// (X-A, 1) and (X-B, 2) gives [["X-A","1"],["X-B","2"]].
        /// </summary>
        public override string[][] GetUnknownRequestHeaders()
        {
            if (_unknownRequestHeaders != null)
                return _unknownRequestHeaders;

            try
            {
                int count = 0;
                int n = _wwwSess.GetUnknownRequestHeadersCount();
                // Zero headers returns null without caching anything.
                if (n == 0)
                    return null;

                _unknownRequestHeaders = new String[n][];

                string name, value;
                while (_wwwSess.GetUnknownRequestHeaders(count, out name, out value))
                {
                    _unknownRequestHeaders[count] = new String[2];
                    _unknownRequestHeaders[count][0] = name;
                    _unknownRequestHeaders[count][1] = value;
                    count++;
                }

                return _unknownRequestHeaders;
            }
            catch (Exception e)
            {
                // Cleared so a half-filled array is never returned; the next call rebuilds it from
                // the start.
                _unknownRequestHeaders = null;
                Error = e.Message;
                ErrorInfo = "GetUnknownRequestHeaders()";
                throw;
            }
        }

        public override String GetServerVariable(String name)
        {
            try
            {
                // Three names are answered here rather than by the session: ALL_RAW gives the raw
                // header text, SERVER_PROTOCOL the HTTP version, and SERVER_SOFTWARE is
                // "TI-ASP.NET/" followed by Host.VersionString. Every other name goes to the
                // session's GetServerVariable.
                switch (name)
                {
                    case "ALL_RAW":
                        return _wwwSess.GetAllRawHeaders();
                    case "SERVER_PROTOCOL":
                        return _wwwSess.GetHttpVersion();
                    case "SERVER_SOFTWARE":
                        return "TI-ASP.NET/" + Host.VersionString;
                    default:
                        return _wwwSess.GetServerVariable(name);
                }
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetServerVariable()";
                throw;
            }
        }

        public override string MapPath(string path)
        {
            try
            {
                return _wwwSess.MapPath(path);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "MapPath()";
                throw;
            }
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            try
            {
                _wwwSess.SendStatus(statusCode, statusDescription);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "SendStatus()";
                throw;
            }
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            try
            {
                _wwwSess.SendKnownResponseHeader(index, value);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "SendKnownResponseHeader()";
                throw;
            }
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            try
            {
                _wwwSess.SendUnknownResponseHeader(name, value);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "SendUnknownResponseHeader()";
                throw;
            }
        }

        public override void SendCalculatedContentLength(int contentLength)
        {
            try
            {
                _wwwSess.SendCalculatedContentLength(contentLength);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "SendCalculatedContentLength()";
                throw;
            }
        }

        /// <summary>
        /// Status and header sends leave this false; only a data send or a flush sets it.
        /// </summary>
        public override bool HeadersSent()
        {
            return _headersSent;
        }

        /// <summary>
        /// Reports disconnection only after CloseConnection has run on this side; the session is
        /// not asked.
        /// </summary>
        public override bool IsClientConnected()
        {
            return !_closeRequest;
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            // A zero-length write never reaches the session and does not mark headers as sent.
            if (length == 0)
                return;

            try
            {
                _wwwSess.SendResponseFromMemory(data, length);
                // Set only after the session accepts the data, so a failed send leaves HeadersSent
                // unchanged.
                _headersSent = true;
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "SendResponseFromMemory()";
                throw;
            }
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            if (length == 0)
                return;

            FileStream f = null;

            try
            {
                // Opened read-only while still allowing other readers; the finally block closes it
                // even when sending throws.
                f = new FileStream(filename, 
                    FileMode.Open, FileAccess.Read, FileShare.Read);

                SendResponseFromFileStream(f, offset, length);
            }
            finally
            {
                if (f != null)
                    f.Close();
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            if (length == 0)
                return;

            FileStream f = null;

            try
            {
                // ownsHandle is false, so closing the stream leaves the caller's handle open.
                f = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read);
                SendResponseFromFileStream(f, offset, length);
            }
            finally
            {
                if (f != null)
                    f.Close();
            }
        }

        void SendResponseFromFileStream(FileStream f, long offset, long length)
        {
            long fileSize = f.Length;

            // Length -1 means to the end of the file. Example: fileSize 1000, offset 200 gives
            // length 800.
            if (length == -1)
                length = fileSize - offset;

            // An empty range, a negative offset or a range running past the end of the file sends
            // nothing and raises no error.
            if (length == 0 || offset < 0 || length > fileSize - offset)
                return;

            if (offset > 0)
                f.Seek(offset, SeekOrigin.Begin);

            // Up to 64 KB is read and sent in one piece, using the byte count Read actually
            // returned.
            if (length <= 64*1024)
            {
                byte[] fileBytes = new byte[(int)length];
                int bytes = f.Read(fileBytes, 0, (int)length);

                SendResponseFromMemory(fileBytes, bytes);
            }
            else
            {
                // Larger ranges go in 64 KB chunks. Example: 150000 bytes are sent as 65536, 65536
                // and 18928 bytes, with a flush after each of the first two.
                byte[] chunk = new byte[64*1024];
                int bytesRemaining = (int)length;

                while (bytesRemaining > 0)
                {
                    int bytesToRead = (bytesRemaining < chunk.Length) ? bytesRemaining : chunk.Length;
                    int bytesRead = f.Read(chunk, 0, bytesToRead);

                    SendResponseFromMemory(chunk, bytesRead);

                    bytesRemaining -= bytesRead;

                    // Non-final flushes happen only between chunks; the last chunk is not flushed
                    // here.
                    if (bytesRemaining > 0 && bytesRead > 0)
                        FlushResponse(false);
                }
            }
        }

        public override void CloseConnection()
        {
            try
            {
                _wwwSess.CloseRequest();
                // Set only after the session accepts the close, so a failed close keeps
                // IsClientConnected true.
                _closeRequest = true;
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "CloseConnection()";
                throw;
            }
        }

        public override void FlushResponse(bool finalFlush)
        {
            try
            {
                _wwwSess.FlushResponse(finalFlush);
                // A successful flush marks headers as sent even when no data was sent before it.
                _headersSent = true;
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "FlushResponse()";
                throw;
            }
        }
                
        /// <summary>
        /// ASP.NET's end-of-request notice is not passed on to the session.
        /// </summary>
        public override void EndOfRequest()
        {
        }

        /// <summary>
        /// The Sess methods forward named byte-array storage to the session; SessGetObject returns
        /// the session's found flag with the data as its out value.
        /// </summary>
        public void SessAddObject(string name, byte[] data)
        {
            try
            {
                _wwwSess.SessAddObject(name, data);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "SessAddObject()";
                throw;
            }
        }

        public bool SessGetObject(string name, out byte[] data)
        {
            try
            {
                return _wwwSess.SessGetObject(name, out data);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "SessGetObject()";
                throw;
            }
        }

        public void SessRemoveObject(string name)
        {
            try
            {
                _wwwSess.SessRemoveObject(name);
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "SessRemoveObject()";
                throw;
            }
        }

        public void SessClearAllObjects()
        {
            try
            {
                _wwwSess.SessClearAllObjects();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "SessClearAllObjects()";
                throw;
            }
        }

        public string GetPluginPortalMenu()
        {
            try
            {
                return _wwwSess.GetPluginPortalMenu();
            }
            catch (Exception e)
            {
                Error = e.Message;
                ErrorInfo = "GetPluginPortalMenu()";
                throw;
            }
        }

        /// <summary>
        /// Works only while a request passed to HttpRuntime is running on this thread and its
        /// worker request is this class. Example: inside the Host constructor's start-up request
        /// the worker is HostInit, so the cast throws InvalidCastException.
        /// </summary>
        internal static Request GetHostingRequest()
        {
            return (Request)((IServiceProvider)HttpContext.Current).GetService(typeof(HttpWorkerRequest));
        }

        // used to get Current TIIdentity from page
        public TIIdentity GetTIAuth()
        {
            // Created from this Request on first call and reused, so every page call during the
            // request gets the same TIIdentity.
            if (auth == null) auth = new TIIdentity(this);
            return auth;
        }

        public Session GetSession()
        {
            // Created from this Request on first call and reused, so every page call during the
            // request shares one Session.
            if (session == null) session = new Session(this);
            return session;
        }
    }
}
