/*
 * Serves static files from a root folder on one or more host URLs. A GET /proxy action fetches an
 * absolute http or https URL and streams the body back. Cache-Control and CORS origin values come
 * from AppSetting. ConnectServiceManager declares one monitor sample with Item 1, and the timer
 * started at the end of Launch uploads samples for that same item. _holder exists only after
 * Launch has run.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using EasyGame;
namespace VELVADOR
{
    public interface ICmdline
    {
        Task ConnectServiceManager(string uri, int port, string sessionId);
        void Launch(string host, string root);
    }

    class WebService : ServiceBase, ICmdline
    {
        private WebServiceHolder _holder;

        public WebService() : base(ProtocolFlag.None)
        {
        }

        public Task ConnectServiceManager(string uri, int port, string sessionId)
        {
            return base.ConnectServiceManager(uri, port, sessionId, new MonitorSampleDescData[]
            {
                new MonitorSampleDescData { Name = "request", Item = 1, Interval = 1 }
            });
        }
        public void Launch(string host, string root)
        {
            // There is one element, matching the single sample description declared in
            // ConnectServiceManager.
            MonitorSampleData[] items = new MonitorSampleData[1];
            items[0].Item = 1;

            Log.Info("launch web server.... url: {0}", host);
            _holder = new WebServiceHolder();
            // Several URLs can be given, separated by semicolons; "a;b" leads to two AddHostUrl
            // calls, one for a and one for b.
            foreach (var url in host.Split(';'))
                _holder.AddHostUrl(url);
            _holder.AddMIMEType("mp3", "audio/mpeg");
            var setting = Configuration<AppSetting>.AppSettings;
            var cacheControl = setting.cacheControl;
            // The folder callback that adds the CORS and Cache-Control headers is registered only
            // when cacheControl is non-empty. With the default empty value, files are served with
            // a null callback instead.
            if (cacheControl != "")
            {
                _holder.AddFolder(root, "/", (fn, ctx) =>
                {
                    ctx.Response.AddHeader("Access-Control-Allow-Origin", setting.accessControl);
                    ctx.Response.AddHeader("Cache-Control", cacheControl);
                    return false;
                });
            }
            else
                _holder.AddFolder(root, "/", null);
            _holder.AddAction("GET", "/proxy", ctx =>
            {
                try
                {
                    var url = ctx.Request.QueryString["url"];
                    // A missing or empty url query value gets 204. A relative URL, or a scheme
                    // other than http or https such as ftp, gets 400.
                    if (string.IsNullOrEmpty(url))
                    {
                        ctx.SendHttpError(HttpStatusCode.NoContent);
                        return;
                    }
                    Uri target;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out target)
                        || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                    {
                        ctx.SendHttpError(HttpStatusCode.BadRequest);
                        return;
                    }
                    // On this path both headers are added even when cacheControl is empty.
                    ctx.Response.AddHeader("Access-Control-Allow-Origin", setting.accessControl);
                    ctx.Response.AddHeader("Cache-Control", cacheControl);
                    WebRequest request = WebRequest.Create(target);
                    // With Proxy set to null, the outgoing request goes direct and skips the
                    // default system proxy.
                    request.Proxy = null;
                    using (WebResponse response = request.GetResponse())
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            byte[] buffer = new byte[4096];
                            long totalBytes = response.ContentLength;
                            ctx.Response.ContentLength64 = totalBytes;
                            ctx.Response.ContentType = response.ContentType;
                            long byteRead = 0;
                            // The body is copied in blocks of up to 4096 bytes until the remote
                            // ContentLength is reached or Read returns 0. A 10000-byte body read
                            // in full blocks goes 4096, 4096, 1808.
                            while (byteRead < totalBytes)
                            {
                                int number = responseStream.Read(buffer, 0, buffer.Length);
                                if (number <= 0)
                                    break;
                                ctx.Response.OutputStream.Write(buffer, 0, number);
                                byteRead += number;
                            }
                            ctx.Response.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here, including the WebException that GetResponse throws for
                    // error status codes, is logged and answered with 502.
                    Log.Error("proxy error: {0}\nstack trace:{1}", ex.Message, ex.StackTrace);
                    ctx.SendHttpError(HttpStatusCode.BadGateway);
                }
            });

            _holder.Launch();

            UpdateStatus(ServiceStatus.Running);

            // The closure shares the items array built at the start of Launch, so each upload
            // sends that one Item 1 sample with the current time.
            SetTimer(1000, -1, () =>
            {
                ServiceManager.UploadMonitorData(DateTime.Now, items);
            });

        }

    }
}
