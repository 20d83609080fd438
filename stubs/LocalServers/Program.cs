// Stand-in for the network services the two plug-ins talk to, all on 127.0.0.1: the AI service (AiService.cs, port 18080),
// the activation server (ActivationServer.cs, 18081) and the VoIP relay (VoipRelay.cs, 18082). Prints one line per request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

static class Program
{
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static void Main()
    {
        Serve(18080, AiService.Handle);
        Serve(18081, ActivationServer.Handle);
        VoipRelay.Start(18082);
        Log("listening: AI service http://127.0.0.1:18080/v1, activation http://127.0.0.1:18081, VoIP relay ws://127.0.0.1:18082/");
        Thread.Sleep(Timeout.Infinite);
    }

    internal static void Log(string line) { lock (Json) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line); }

    /// <summary>Answers each HTTP request with the handler's (status, JSON object).</summary>
    static void Serve(int port, Func<HttpListenerRequest, byte[], (int, object)> handler)
    {
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await l.GetContextAsync();
                _ = Task.Run(() =>
                {
                    int status; object reply;
                    try
                    {
                        var ms = new MemoryStream();
                        ctx.Request.InputStream.CopyTo(ms);
                        (status, reply) = handler(ctx.Request, ms.ToArray());
                    }
                    catch (Exception e) { (status, reply) = (400, Error("bad_request", e.Message)); }
                    Log(port + " " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " -> " + status);
                    var bytes = Encoding.UTF8.GetBytes(Json.Serialize(reply));
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                });
            }
        });
    }

    internal static Dictionary<string, object> Error(string code, string message) =>
        new Dictionary<string, object> { ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = message }, ["message"] = message };

    internal static Dictionary<string, object> ParseObject(byte[] body) =>
        Json.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object> ?? throw new InvalidDataException("body is not a JSON object");

    internal static string Str(this Dictionary<string, object> d, string key) => d != null && d.TryGetValue(key, out var v) ? v as string : null;
}
