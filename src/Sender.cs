/*
 * Sends support request payloads as JSON to the configured endpoint, turns each outcome into a
 * SendResult, and keeps a small local log. Payloads can be stored as files in a queue folder and
 * resent later. Queue and RetryQueued share one lock, so writing and pruning files never overlap a
 * resend pass. A pass goes oldest first, deletes files that were sent or rejected for good, and
 * stops at the first failure worth retrying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SelbeDex
{
    /// <summary>
    /// Ok with Ref means a confirmed ticket; Retryable tells a caller whether to keep the payload
    /// for later; Message is text meant for the user.
    /// </summary>
    internal class SendResult { public bool Ok; public bool Retryable; public string Ref; public string Message; }

    /// <summary>POSTs a support request to the VALBEZA ticketing endpoint; queues it locally if the POST fails.</summary>
    internal static class Sender
    {
        /// <summary>
        /// Sent as the Origin header only when no app key is configured.
        /// </summary>
        const string AllowedOrigin = "https://helpdesk.example";

        /// <summary>
        /// Serializes queue writes, pruning and resend passes, which run on a thread-pool thread.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Creates the folder on each access so callers can use the path without checking.
        /// </summary>
        static string QueueDir
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelbeDex", "queue");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static SendResult Post(Dictionary<string, object> payload)
        {
            try
            {
                // ORs TLS 1.2 into the process-wide protocol set, keeping the protocols already
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The raised limit keeps large payloads from being rejected by the serializer's
                // default length check.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                byte[] body = Encoding.UTF8.GetBytes(ser.Serialize(payload));
                var req = (HttpWebRequest)WebRequest.Create(Config.Endpoint);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "SelbeDex/" + Config.Version;
                if (Config.AppKey.Length > 0)
                    req.Headers["X-VALBEZA-Support-Key"] = Config.AppKey;
                else
                    req.Headers["Origin"] = AllowedOrigin;
                // Timeout covers getting the request stream and the response; ReadWriteTimeout
                // covers the stream reads and writes; 30 s each.
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                using (var stream = req.GetRequestStream())
                    stream.Write(body, 0, body.Length);

                using (var res = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(res.GetResponseStream()))
                {
                    var data = ser.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    // Success needs a JSON boolean ok that is true and a non-empty ref; for
                    // example {"ok":true,"ref":""} counts as unconfirmed and is returned as
                    // retryable.
                    bool ok = data.ContainsKey("ok") && data["ok"] is bool && (bool)data["ok"]
                              && data.ContainsKey("ref") && Convert.ToString(data["ref"]).Length > 0;
                    Log("POST " + ((int)res.StatusCode) + (ok ? " ticket created ref=" + Convert.ToString(data["ref"]) : " answer without ticket reference") + " req=" + payload["requestId"]);
                    if (!ok)
                        return new SendResult { Ok = false, Retryable = true, Message = "The support service did not confirm the ticket." };
                    return new SendResult { Ok = true, Ref = Convert.ToString(data["ref"]) };
                }
            }
            catch (WebException e)
            {
                // Non-2xx statuses arrive as a WebException that carries the response; a null
                // response means no HTTP answer at all, such as a DNS failure, refused connection
                // or timeout.
                var resp = e.Response as HttpWebResponse;
                if (resp != null)
                {
                    int status = (int)resp.StatusCode;
                    string message = null;
                    try
                    {
                        using (var r = new StreamReader(resp.GetResponseStream()))
                        {
                            // A message field in a JSON error body is preferred; an unreadable or
                            // non-JSON body is ignored and the built-in text is used.
                            var errorBody = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                            if (errorBody.ContainsKey("message")) message = Convert.ToString(errorBody["message"]);
                        }
                    }
                    catch { }
                    // Only 5xx and 429 are retried; for example 503 keeps the request, while 400
                    // or 404 returns Retryable false.
                    bool retry = status >= 500 || status == 429;
                    Log("POST " + status + " not accepted, " + (retry ? "will retry" : "dropped") + " req=" + payload["requestId"]);
                    return new SendResult { Ok = false, Retryable = retry, Message = message ?? (status == 429 ? "Too many requests. Please wait a bit and try again." : "The request was not accepted (" + status + ").") };
                }
                Log("POST failed: " + e.Status + " " + e.Message + " req=" + payload["requestId"]);
                // No HTTP response at all is treated as being offline and is retryable.
                return new SendResult { Ok = false, Retryable = true, Message = "No internet connection to the support service." };
            }
            catch (Exception e)
            {
                Log("POST error: " + e.GetType().Name + " " + e.Message);
                // Any other error is retryable and passes its raw exception text to the user.
                return new SendResult { Ok = false, Retryable = true, Message = e.Message };
            }
        }

        public static void Log(string line)
        {
            // All errors are swallowed so logging cannot break the caller.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelbeDex");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "app.log");
                // keep the log small: start over when it exceeds ~200 KB
                if (File.Exists(path) && new FileInfo(path).Length > 200000)
                    File.Delete(path);
                // Local-time stamp plus version on each line; the size check runs before the
                // append, so the file ends up only slightly over the limit before it restarts.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " v" + Config.Version + " " + line + "\r\n");
            }
            catch { }
        }

        public static void Queue(Dictionary<string, object> payload)
        {
            lock (gate)
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // The name starts with a UTC yyyyMMddHHmmss stamp, so name order is time order;
                // the requestId suffix keeps two requests queued in the same second apart.
                var file = Path.Combine(QueueDir, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + payload["requestId"] + ".json");
                File.WriteAllText(file, ser.Serialize(payload), Encoding.UTF8);
                // keep the queue small
                var files = Directory.GetFiles(QueueDir, "*.json");
                // The newest file is written before pruning and counts toward the limit; names
                // sorted newest first with Skip(20) keep the 20 newest, so 23 files lose the 3
                // oldest.
                foreach (var f in files.OrderByDescending(f => f).Skip(20))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }

        /// <summary>Sends any queued requests (oldest first) on a background thread.</summary>
        public static void RetryQueued(Action<string> log)
        {
            // The work runs on the thread pool, so the caller returns at once.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // The lock is held for the whole pass, network calls included, so a Queue call
                // waits until the pass ends, up to 30 s per post.
                lock (gate)
                {
                    // A file that cannot be read, parsed or sent is logged and skipped: it stays in the
                    // queue and the pass goes on with the next file.
                    try
                    {
                        var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                        // Ascending name order sends the oldest request first.
                        foreach (var f in Directory.GetFiles(QueueDir, "*.json").OrderBy(x => x))
                        {
                            SendResult r;
                            try
                            {
                                var payload = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8));
                                r = Post(payload);
                            }
                            catch (Exception e) { Log("queued " + Path.GetFileName(f) + " skipped: " + e.GetType().Name + " " + e.Message); continue; }
                            // Given files A, B, C: A is sent and deleted, B gets a 503 and the
                            // pass stops, leaving B and C; a non-retryable rejection deletes the
                            // file like a success.
                            if (!r.Ok && r.Retryable) break; // still offline; try again later
                            try { File.Delete(f); } catch { }
                        }
                    }
                    catch { }
                }
            });
        }
    }
}
