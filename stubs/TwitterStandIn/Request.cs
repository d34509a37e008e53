/*
 * Part of the Twitter API stand-in: one request read whole, with its query, form or multipart
 * fields, uploaded files and OAuth header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace TwitterStandIn
{
    /// <summary>
    /// Reads one HTTP request fully when constructed. The query string and url-encoded bodies go
    /// into dictionaries, and a multipart body is split on its boundary into UTF-8 form fields and
    /// raw-byte files. An OAuth Authorization header becomes unescaped key-value pairs. The indexer
    /// looks in Query before Form, and absent fields read as an empty string.
    /// </summary>
    public class Request
    {
        public readonly HttpListenerContext Context;
        public readonly string Method, Path, BaseUrl;
        public readonly Dictionary<string, string> Query = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Form = new Dictionary<string, string>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, string> OAuth = new Dictionary<string, string>();
        public readonly bool Multipart;

        public Request(HttpListenerContext context)
        {
            Context = context;
            var url = context.Request.Url;
            Method = context.Request.HttpMethod;
            Path = url.AbsolutePath;
            BaseUrl = $"{url.Scheme}://{url.Authority}";
            Read(HttpUtility.ParseQueryString(url.Query), Query);

            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            string type = context.Request.ContentType ?? "";
            if (type.StartsWith("application/x-www-form-urlencoded"))
            {
                Read(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray())), Form);
            }
            else if (type.StartsWith("multipart/form-data"))
            {
                Multipart = true;
                ReadMultipart(Encoding.Latin1.GetString(body.ToArray()), type.Substring(type.IndexOf("boundary=") + 9).Trim('"'));
            }

            string authorization = Header("Authorization");
            if (authorization.StartsWith("OAuth "))
            {
                foreach (var pair in authorization.Substring(6).Split(','))
                {
                    var kv = pair.Trim().Split('=', 2);
                    if (kv.Length == 2) OAuth[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1].Trim('"'));
                }
            }
        }

        public string Header(string name) => Context.Request.Headers[name] ?? "";

        /// <summary>A query or form field, or "" when absent.</summary>
        public string this[string name] => Query.TryGetValue(name, out var v) || Form.TryGetValue(name, out v) ? v : "";

        private static void Read(System.Collections.Specialized.NameValueCollection values, Dictionary<string, string> into)
        {
            foreach (string key in values.AllKeys.Where(k => k != null)) into[key] = values[key];
        }

        private void ReadMultipart(string body, string boundary)
        {
            foreach (var part in body.Split("--" + boundary).Skip(1))
            {
                int split = part.IndexOf("\r\n\r\n");
                if (split < 0) continue;
                string headers = part.Substring(0, split);
                string content = part.Substring(split + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                string name = Attribute(headers, "name");
                if (Attribute(headers, "filename") != null) Files[name] = Encoding.Latin1.GetBytes(content);
                else if (name != null) Form[name] = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(content));
            }
        }

        private static string Attribute(string headers, string name)
        {
            foreach (var item in headers.Split(';', '\n').Select(i => i.Trim()))
            {
                if (item.StartsWith(name + "=")) return item.Substring(name.Length + 1).Trim('"', '\r');
            }
            return null;
        }
    }
}
