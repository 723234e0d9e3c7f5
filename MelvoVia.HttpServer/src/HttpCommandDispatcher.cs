namespace MelvoVia.HttpServer
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Web;
    using log4net;

    /// <summary>
    /// Http server.
    /// </summary>
    public class HttpCommandDispatcher
    {
        /// <summary>
        /// The log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The m listener.
        /// </summary>
        private HttpListener mListener = null;

        /// <summary>
        /// The call back.
        /// </summary>
        private Action<NameValueCollection> callBack;

        /// <summary>
        /// html types
        /// </summary>
        private Dictionary<string, Func<string>> htmlResponses = new Dictionary<string, Func<string>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MelvoVia.HttpServer.HttpCommandDispatcher"/> class.
        /// </summary>
        /// <param name="callBack">Call back.</param>
        public HttpCommandDispatcher(Action<NameValueCollection> callBack)
        {
            this.callBack = callBack;
        }

        public void SetHtmlResponse(string key, Func<string> htmlResponse)
        {
            this.htmlResponses[key] = htmlResponse;
        }

        /// <summary>
        /// Start the specified url.
        /// </summary>
        /// <param name="url">URL.</param>
        public void Start(string url)
        {
            if (!HttpListener.IsSupported)
            {
                log.Error("HttpListener is not supported by this version of Windows");
                return;
            }

            try
            {
                this.mListener = new HttpListener();
                this.mListener.Prefixes.Add(url);
                this.mListener.Start();

                this.mListener.BeginGetContext(new AsyncCallback(this.ProcessRequest), null);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Unable to start the web server.\n\n{0}", ex.Message));
            }
        }

        /// <summary>
        /// Stop this instance.
        /// </summary>
        public void Stop()
        {
            if (this.mListener != null)
            {
                HttpListener listener = this.mListener;
                this.mListener = null;
                listener.Stop();
                listener.Close();
            }
        }

        /// <summary>
        /// Handles an incoming request and waits for the next one.
        /// </summary>
        /// <param name="result">Result.</param>
        public void ProcessRequest(IAsyncResult result)
        {
            // The field is read once into a local each time, since Stop may clear it meanwhile.
            HttpListener listener = this.mListener;
            if (listener == null)
            {
                return;
            }

            var context = listener.EndGetContext(result);
            try
            {
                this.DispatchCommand(context);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Command failed.\n\n{0}", ex.Message));
                // Ends the connection, so the client does not wait for a response that never comes.
                context.Response.Abort();
            }
            finally
            {
                listener = this.mListener;
                if (listener != null)
                {
                    listener.BeginGetContext(new AsyncCallback(this.ProcessRequest), null);
                }
            }
        }

        /// <summary>
        /// Dispatches the request to a registered html response or to the call back.
        /// </summary>
        /// <param name="context">Context.</param> 
        private void DispatchCommand(HttpListenerContext context)
        {
            var req = context.Request;
            string queryString = string.Empty;
            var segs = new string[0];
            var resp = "";
            if (req.HttpMethod == "GET")
            {
                queryString = req.Url.Query;
                segs = req.Url.Segments;
            }
            else
            {
                queryString = GetQueryStringFromPostData(req);
            }

            if (segs != null && segs.Length > 0 && this.htmlResponses.ContainsKey(segs[segs.Length - 1]))
            {
                var func = this.htmlResponses[segs[segs.Length - 1]];
                if (func != null)
                {
                    resp = func();
                }
            }
            else
            {
                var query = HttpUtility.ParseQueryString(queryString);
                if (this.callBack != null && query.Count > 0)
                {
                    this.callBack(query);
                }
            }

            var response = context.Response;
            response.ContentType = "text/html";
            Stream output = response.OutputStream;
            var responseBuffer = Encoding.UTF8.GetBytes(resp);
            response.ContentLength64 = responseBuffer.Length;
            output.Write(responseBuffer, 0, responseBuffer.Length);
            output.Close();
        }

        /// <summary>
        /// Get Query data for POST requests
        /// </summary>
        /// <returns>Query data</returns>
        /// <param name="request">The HttpListenerRequest</param>
        private static string GetQueryStringFromPostData(HttpListenerRequest request)
        {
            string s = string.Empty;
            if (request.HasEntityBody)
            {
                Stream input = request.InputStream;
                Encoding encoding = request.ContentEncoding;
                StreamReader reader = new StreamReader(input, encoding);
                s = reader.ReadToEnd();

                input.Close();
                reader.Close();
            }

            return s;
        }
    }
}
