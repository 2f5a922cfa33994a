/*
 * Declares the COM contract, fixed by its Guid, for a server that starts ASP.NET hosts, runs
 * requests on them and unloads or shuts them down, with hosts named by int handles. DoRequest
 * takes an IWWWServSess for the whole exchange and reports failure, abort and the serving thread
 * through out parameters.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Hosting;

using TrafInsp;

namespace TIAspNet
{
    [
        Guid("AF4583F9-FB25-34A4-8C92-C34E057EE872"),
    ]
    public interface IAspNetServer
    {
        int StartHost(String virtualPath, String physicalPath);

        string GetASPNETVer();
        string GetVer();

        int GetKnownHeaderIndex(string name, bool Response); // Response: true - resp header, false - req header
        string GetKnownHeaderName(int index, bool Response);

        bool SimpleRequest(
            int _hostHandle,
            String webPage,
            String query,
            out byte[] response
            );

        bool DoRequest(
            int _hostHandle,
            IWWWServSess wwwSess,
            out string Error,
            out string ErrorInfo,
            out bool Aborted,
            out int ThreadID
            );

        bool UnloadHost(int _hostHandle);
        int HostCount();
        bool Shutdown(int _hostHandle);
        void ShutdownAll();
    }
}
