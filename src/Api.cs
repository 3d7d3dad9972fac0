using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace UnitAgent
{
    /// <summary>HTTP JSON客户端，调用UNIT接口。</summary>
    internal class Api
    {
        static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();
        public string Base;
        public string Token;
        public string LastError;

        public Dictionary<string, object> Post(string path, Dictionary<string, object> data)
        {
            LastError = null;
            if (data == null) data = new Dictionary<string, object>();
            // The token is written into the caller's own dictionary, so that object is changed by
            // the call.
            if (Token != null) data["token"] = Token;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base.TrimEnd('/') + path);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // 20000 ms is 20 seconds, both for getting a response and for each stream read or
                // write.
                req.Timeout = 20000; req.ReadWriteTimeout = 20000;
                req.UserAgent = "UNIT-Agent/1.0";
                if (Token != null) req.Headers["X-Token"] = Token;
                byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data));
                // This is the UTF-8 byte count, not the character count; each Chinese character
                // takes three bytes.
                req.ContentLength = body.Length;
                using (System.IO.Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (WebResponse resp = req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return JsonSerializer.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
            }
            catch (WebException ex)
            {
                // Error statuses that carry a JSON body come back as an ordinary result with
                // LastError still null, so callers must check fields in the reply as well as null.
                try
                {
                    if (ex.Response != null)
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                            return JsonSerializer.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                }
                catch { }
                // Reached only when there was no response, or its body could not be parsed as
                // JSON.
                LastError = ex.Status == WebExceptionStatus.Timeout ? "连接超时，请检查网络或服务器地址" : "无法连接服务器：" + ex.Message;
                return null;
            }
            catch (Exception ex) { LastError = ex.Message; return null; }
        }

        // ---- 取值辅助 ----
        public static string S(Dictionary<string, object> d, string k)
        {
            // A missing key, a null value or a null dictionary all give "".
            return d != null && d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";
        }
        public static bool B(Dictionary<string, object> d, string k)
        {
            // Convert.ToBoolean accepts "true" and "false" strings but throws on text like "1",
            // which therefore reads as false.
            try { return d != null && d.ContainsKey(k) && d[k] != null && Convert.ToBoolean(d[k]); } catch { return false; }
        }
        public static int I(Dictionary<string, object> d, string k)
        {
            // Converting through double lets decimal or string numbers through. Convert.ToInt32
            // rounds to even, so 3.7 gives 4 and 2.5 gives 2; overflow gives 0.
            try { return d != null && d.ContainsKey(k) && d[k] != null ? Convert.ToInt32(Convert.ToDouble(d[k], System.Globalization.CultureInfo.InvariantCulture)) : 0; } catch { return 0; }
        }
        public static double D(Dictionary<string, object> d, string k)
        {
            try { return d != null && d.ContainsKey(k) && d[k] != null ? Convert.ToDouble(d[k], System.Globalization.CultureInfo.InvariantCulture) : 0; } catch { return 0; }
        }
    }
}
