// Stand-in for the VALBEZA support service, for running and testing SelbeDex on this machine.
// Usage: mono SupportService.exe PORT TICKETS-FOLDER
// Listens on 127.0.0.1:PORT.
//   POST /api/request  stores the JSON request as TICKETS-FOLDER/<ticket number>.json and answers
//                      {"ok": true, "ref": "<ticket number>"}, numbers counting up; a request whose honeypot
//                      "website" is filled, or that lacks requestId, name or type, gets 400 {"message": "..."}.
//   GET /assistant     serves the remote-support stand-in built beside this exe, padded with zeros to the
//                      500,000 bytes that SelbeDex expects of a complete download.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SelbeDex.Stubs
{
    static class SupportService
    {
        static void Main(string[] args)
        {
            string tickets = Directory.CreateDirectory(args[1]).FullName;
            int last = Directory.GetFiles(tickets, "*.json").Select(f => int.Parse(Path.GetFileNameWithoutExtension(f))).DefaultIfEmpty(0).Max();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Support service stand-in on http://127.0.0.1:" + args[0] + "/, tickets in " + tickets);
            while (true)
            {
                var ctx = listener.GetContext();
                string path = ctx.Request.Url.AbsolutePath;
                if (ctx.Request.HttpMethod == "POST" && path == "/api/request")
                {
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string refused = Refusal(body);
                    if (refused != null) { Json(ctx, 400, new { message = refused }); continue; }
                    File.WriteAllText(Path.Combine(tickets, ++last + ".json"), body);
                    Console.WriteLine("ticket " + last);
                    Json(ctx, 200, new { ok = true, @ref = last.ToString() });
                }
                else if (ctx.Request.HttpMethod == "GET" && path == "/assistant")
                {
                    var tool = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelbeDexAssistant.exe"));
                    Array.Resize(ref tool, Math.Max(tool.Length, 500000));
                    Reply(ctx, 200, "application/octet-stream", tool);
                }
                else Json(ctx, 404, new { message = "Not found." });
            }
        }

        /// <summary>Why the request is refused, or null when it is taken.</summary>
        static string Refusal(string body)
        {
            Dictionary<string, object> request;
            try { request = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(body); }
            catch (Exception) { return "The request is not valid JSON."; }
            if (request == null) return "The request is empty.";
            object website;
            if (request.TryGetValue("website", out website) && Convert.ToString(website).Length > 0) return "The request was refused.";
            foreach (var field in new[] { "requestId", "name", "type" })
                if (!request.ContainsKey(field) || Convert.ToString(request[field]).Trim().Length == 0) return "The request has no " + field + ".";
            return null;
        }

        static void Json(HttpListenerContext ctx, int status, object answer)
        {
            Reply(ctx, status, "application/json", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer)));
        }

        static void Reply(HttpListenerContext ctx, int status, string type, byte[] data)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }
    }
}
