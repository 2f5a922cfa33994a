/*
 * Hosts ASP.NET in this remotable object's domain: the constructor saves id and path and runs one
 * empty-page request through HttpRuntime whose only override reports that path; ProcessRequest
 * then hands each Request to the same runtime.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;

namespace TIAspNet
{
    public sealed partial class Host : MarshalByRefObject
    {
        private String _appId;
        private String _appPath;

        public Host(String appId, String appPath)
        {
            _appId = appId;
            _appPath = appPath;

            HttpRuntime.ProcessRequest(new HostInit(this));
        }

        private sealed class HostInit : SimpleWorkerRequest
        {
            private Host _host;

            public HostInit(Host host) : base(string.Empty, string.Empty, null)
            {
                _host = host;
            }

            public override string GetAppPath()
            {
                return _host._appPath;
            }
        }

        internal void ProcessRequest(Request request)
        {
            HttpRuntime.ProcessRequest(request);
        }

        /// <summary>
        /// Null gives an unlimited remoting lease, so the object is not collected while proxies to
        /// it exist.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }
    }
}
