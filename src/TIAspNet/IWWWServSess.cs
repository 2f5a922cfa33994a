/*
 * Declares the COM interface, fixed by its Guid, through which the serving process supplies one
 * request's data and takes its response. Request forwards most HttpWorkerRequest overrides to a
 * same-named method here and adds its own members for the rest: per-session byte-array storage,
 * tracing, logoff, permission elevation and RequestAPI.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Hosting;
using TrafInsp;

namespace TIAspNet
{
    [
        Guid("F8A0E17A-7EDB-40BB-97D2-40BA7A8845FA"),
    ]
    public interface IWWWServSess
    {
        string GetProtocol();
        bool IsSecure();
        string GetUriPath();
        string GetQueryString();
        byte[] GetQueryStringRawBytes();
        string GetRawUrl();
        string GetHttpVerbName();
        string GetHttpVersion();
        string GetRemoteAddress();
        int GetRemotePort();
        string GetRemoteName();
        string GetLocalAddress();
        int GetLocalPort();
        string GetServerName();
        string GetFilePath();
        string GetFilePathTranslated();
        string GetPathInfo();
        string GetAppPath();
        string GetAppPathTranslated();
        byte[] GetPreloadedEntityBody();
        bool IsEntireEntityBodyIsPreloaded();
        /// <summary>
        /// Request returns this count to ASP.NET unchanged as the number of body bytes read into
        /// buffer.
        /// </summary>
        int ReadEntityBody(byte[] buffer, int size);
        string GetKnownRequestHeader(int index);
        string GetUnknownRequestHeader(string name);
        /// <summary>
        /// Request calls this with index 0, 1, 2 and so on until it returns false, storing each
        /// name and value pair into an array sized by GetUnknownRequestHeadersCount.
        /// </summary>
        bool GetUnknownRequestHeaders(int index, out string name, out string value);
        int GetUnknownRequestHeadersCount();
        string GetAllRawHeaders();
        string MapPath(string path);
        string GetServerVariable(string name);
        void SendStatus(int statusCode, string statusDescription);
        void SendKnownResponseHeader(int index, string value);
        void SendUnknownResponseHeader(string name, string value);
        void SendCalculatedContentLength(int contentLength);
        void SendResponseFromMemory(byte[] data, int length);
        void CloseRequest();
        void FlushResponse(bool finalFlush);
        /// <summary>
        /// ThreadID is the managed thread id that Request has checked against the thread that
        /// entered Process.
        /// </summary>
        TrafInsp.ITrafInspAdmin RequestAPI(int ThreadID);
        void Logoff(bool PromptReq);
        void ElevatePerm(IPermissions Perm);
        bool TraceEnabled();
        void Trace(string trace, int ThreadID);
        void SessAddObject(string name, byte[] data);
        bool SessGetObject(string name, out byte[] data);
        void SessRemoveObject(string name);
        void SessClearAllObjects();

        string GetPluginPortalMenu();
    }
}
