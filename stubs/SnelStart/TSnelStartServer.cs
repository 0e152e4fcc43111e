// Replaces the SnelStart accounting web API that TDatasourceSnelStart calls: the token endpoint,
// companyInfo and relaties, served on HttpListener from a JSON data file
// {"clientkey": "...", "companyInfo": {...}, "relaties": [...]}.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace SnelStart
{
    /// <summary>
    /// Answers the API's requests from its data until Stop is called.
    /// </summary>
    public class TSnelStartServer
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly JObject mData;
        private readonly HashSet<string> mTokens = new HashSet<string>();

        public TSnelStartServer(JObject aData, string aUrl)
        {
            mData = aData;
            mListener.Prefixes.Add(aUrl);
            mListener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            mListener.Close();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext Context;
                try
                {
                    Context = await mListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(Context);
            }
        }

        private void Answer(HttpListenerContext aContext)
        {
            HttpListenerRequest Request = aContext.Request;
            string Path = Request.Url.AbsolutePath;
            int Status = 200;
            string Body = "";
            if (Request.HttpMethod == "POST" && Path == "/b2b/token")
            {
                NameValueCollection Form = HttpUtility.ParseQueryString(new StreamReader(Request.InputStream).ReadToEnd());
                if (Form["grant_type"] == "clientkey" && Form["clientkey"] == (string)mData["clientkey"])
                {
                    string Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    // Issued tokens stay valid for as long as this server runs, although the
                    // response says they expire in an hour.
                    mTokens.Add(Token);
                    Body = new JObject { ["access_token"] = Token, ["token_type"] = "bearer", ["expires_in"] = 3600 }.ToString();
                }
                else
                    Status = 400;
            }
            else if (Request.HttpMethod != "GET" || (Path != "/v1/companyInfo" && Path != "/v1/relaties"))
                Status = 404;
            else if (!Authorized(Request))
                Status = 401;
            else if (Path == "/v1/companyInfo")
                Body = mData["companyInfo"].ToString();
            else
            {
                int Skip = int.Parse(Request.QueryString["$skip"] ?? "0");
                int Top = int.Parse(Request.QueryString["$top"] ?? "0");
                Body = new JArray(mData["relaties"].Skip(Skip).Take(Top)).ToString();
            }
            byte[] Bytes = Encoding.UTF8.GetBytes(Body);
            aContext.Response.StatusCode = Status;
            aContext.Response.ContentType = "application/json";
            aContext.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
            aContext.Response.Close();
        }

        /// <summary>
        /// A bearer token that this server issued, and a subscription key.
        /// </summary>
        private bool Authorized(HttpListenerRequest aRequest)
        {
            string Authorization = aRequest.Headers["Authorization"] ?? "";
            // Any non-empty Ocp-Apim-Subscription-Key passes here, whereas the SnelStart API,
            // behind Azure API Management, rejects keys it does not know.
            return Authorization.StartsWith("Bearer ") && mTokens.Contains(Authorization.Substring(7))
                && !string.IsNullOrEmpty(aRequest.Headers["Ocp-Apim-Subscription-Key"]);
        }

        /// <summary>
        /// dotnet run --project stubs/SnelStart -- DATAFILE [URL]
        /// </summary>
        public static void Main(string[] aArgs)
        {
            string Url = aArgs.Length > 1 ? aArgs[1] : "http://127.0.0.1:5080/";
            new TSnelStartServer(JObject.Parse(File.ReadAllText(aArgs[0])), Url);
            Console.WriteLine("SnelStart replacement listening on " + Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
