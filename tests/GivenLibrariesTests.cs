/*
 * Checks the given libraries by what they do. RQLib's REST calls go to a local HttpHost whose
 * handler either echoes the request or shapes the answer, so each test asserts on what arrived or
 * on the file that was written. LLib's hashes are compared with well-known digests of "abc" and of
 * the empty string. Its license calls are run with no server to reach while the log is captured.
 * TWLib's token parsing and ULib's random range, settings round trip and log lines are checked
 * directly.
 */
using RestSharp;
using RQLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using TwitterStandIn;
using Xunit;

namespace Tests
{
    public class RQLibTests
    {
        /// <summary>
        /// Writes one labelled line per part: method with path and query, then CT=, UA=, X= for the
        /// X-Test header and COOKIE=. The raw body follows, so a test can find each value by its
        /// prefix and its trailing newline.
        /// </summary>
        private static string Echo(HttpListenerRequest request)
        {
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            return $"{request.HttpMethod} {request.Url.PathAndQuery}\nCT={request.ContentType}\nUA={request.UserAgent}\nX={request.Headers["X-Test"]}\nCOOKIE={request.Headers["Cookie"]}\n{body}";
        }

        [Fact]
        public void Request_Get_SendsHeadersUserAgentAndCookies()
        {
            using var host = new HttpHost(c => HttpHost.Write(c, Echo(c.Request), "text/plain"));
            var cookies = new CookieContainer();
            cookies.Add(new Cookie("session", "s1", "/", "127.0.0.1"));

            // The dictionary entry is passed on a GET, and the last assertion requires that it
            // reach neither the query nor the body. The cookie in the container must arrive as the
            // header value session=s1.
            var response = REST.Request(host.Url + "/path?q=1", Method.Get, new Dictionary<string, object> { { "ignored", "x" } },
                headers: new Dictionary<string, string> { { "X-Test", "yes" } }, userAgent: "agent/1", cookieContainer: cookies);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.StartsWith("GET /path?q=1\n", response.Content);
            Assert.Contains("UA=agent/1\n", response.Content);
            Assert.Contains("X=yes\n", response.Content);
            Assert.Contains("COOKIE=session=s1\n", response.Content);
            Assert.DoesNotContain("ignored", response.Content);
        }

        [Fact]
        public void Request_Post_AsFormJsonAndMultipart()
        {
            using var host = new HttpHost(c => HttpHost.Write(c, Echo(c.Request), "text/plain"));

            var form = REST.Request(host.Url + "/form", Method.Post, new Dictionary<string, object> { { "a", "1" }, { "b", "x y" } }).Content;
            Assert.Contains("CT=application/x-www-form-urlencoded", form);
            // Pairs keep their insertion order and a space is encoded as %20, not +, so a=1 then
            // b=x y must give a=1&b=x%20y as the whole body.
            Assert.EndsWith("\na=1&b=x%20y", form);

            // With the JSON content type, the value under "data" is sent as the raw body rather
            // than form-encoded.
            var json = REST.Request(host.Url + "/json", Method.Post, new Dictionary<string, object> { { "data", "{\"k\":2}" } }, CONTENT_TYPES.APPLICATION_JSON).Content;
            Assert.Contains("CT=application/json", json);
            Assert.EndsWith("\n{\"k\":2}", json);

            var file = Path.Combine(Support.NewFolder(), "photo.png");
            File.WriteAllText(file, "FILE-CONTENT");
            // A file entry goes out with the file's own name as filename, and a byte entry uses
            // its key as both field name and filename. Quotes are stripped before matching, so
            // quoted and unquoted headers both pass.
            var multipart = REST.Request(host.Url + "/upload", Method.Post, new Dictionary<string, object> { { "field", "value" } }, CONTENT_TYPES.FORM_DATA,
                files: new Dictionary<string, string> { { "media", file } }, bytes: new Dictionary<string, byte[]> { { "raw.bin", Encoding.ASCII.GetBytes("BYTES") } }).Content;
            Assert.Contains("CT=multipart/form-data", multipart);
            Assert.Contains("name=field", multipart.Replace("\"", ""));
            Assert.Contains("filename=photo.png", multipart.Replace("\"", ""));
            Assert.Contains("FILE-CONTENT", multipart);
            Assert.Contains("name=raw.bin; filename=raw.bin", multipart.Replace("\"", ""));
            Assert.Contains("BYTES", multipart);
        }

        [Fact]
        public void DownloadFile_NamesTheFileFromHeaderOrAddress()
        {
            using var host = new HttpHost(c =>
            {
                if (c.Request.Url.AbsolutePath == "/attachment") c.Response.AddHeader("Content-Disposition", "attachment; filename=\"../report.csv\"");
                if (c.Request.Url.AbsolutePath == "/params") c.Response.AddHeader("Content-Disposition", "attachment; filename=\"notes.txt\"; size=10");
                HttpHost.Write(c, "DATA:" + c.Request.Url.AbsolutePath, "text/plain");
            });
            var dir = Support.NewFolder();

            string name = "";
            // The header's ../ must be dropped, so the saved name is just report.csv and the file
            // is written inside dir.
            Assert.True(REST.DownloadFile(ref name, host.Url + "/attachment", dir, 5000, out var message), message);
            Assert.Equal("report.csv", name);
            Assert.Equal("DATA:/attachment", File.ReadAllText(Path.Combine(dir, name)));

            name = "";
            // With no Content-Disposition header, the name comes from the last path segment of the
            // address.
            Assert.True(REST.DownloadFile(ref name, host.Url + "/files/data.txt", dir, 5000, out message), message);
            Assert.Equal("data.txt", name);

            name = "";
            // Extra header parameters after the filename, such as size=10, must not end up in the
            // name.
            Assert.True(REST.DownloadFile(ref name, host.Url + "/params", dir, 5000, out message), message);
            Assert.Equal("notes.txt", name);

            name = "";
            // The query is left out of a name taken from the address, so page.html?v=2 gives
            // page.html.
            Assert.True(REST.DownloadFile(ref name, host.Url + "/files/page.html?v=2", dir, 5000, out message), message);
            Assert.Equal("page.html", name);

            name = "";
            // A name with no extension and no header must fail with this message, even though the
            // answer is sent as text/plain.
            Assert.False(REST.DownloadFile(ref name, host.Url + "/files/noextension", dir, 5000, out message));
            Assert.Equal("Unknown content type", message);
        }

        [Fact]
        public void DownloadFile_TrimsOverLongNameKeepingExtension()
        {
            // The name is 304 characters. The test requires the cut to come from the stem so that
            // .txt survives, and the full path to be exactly CONST.MAX_PATH_LENGTH long. For a
            // folder of length d, the name keeps MAX_PATH_LENGTH − d − 1 characters, the one being
            // the separator Path.Combine adds.
            var longName = new string('a', 300) + ".txt";
            using var host = new HttpHost(c =>
            {
                c.Response.AddHeader("Content-Disposition", "attachment; filename=" + longName);
                HttpHost.Write(c, "x", "text/plain");
            });
            var dir = Support.NewFolder();

            string name = "";
            Assert.True(REST.DownloadFile(ref name, host.Url + "/long", dir, 5000, out var message), message);
            Assert.EndsWith("a.txt", name);
            Assert.Equal(CONST.MAX_PATH_LENGTH, Path.Combine(dir, name).Length);
            Assert.True(File.Exists(Path.Combine(dir, name)));
        }

        [Fact]
        public void DownloadFile_ReportsTimeout()
        {
            // The handler answers after 1500 ms while the call allows 200 ms, so the download must
            // give up and return the timeout text exactly as asserted.
            using var host = new HttpHost(c => { Thread.Sleep(1500); HttpHost.Write(c, "late", "text/plain"); });
            string name = "";
            Assert.False(REST.DownloadFile(ref name, host.Url + "/slow.txt", Support.NewFolder(), 200, out var message));
            Assert.Equal("Dowload file timeout", message);
        }
    }

    public class LLibTests
    {
        [Fact]
        public void Hashes_MatchKnownValues()
        {
            // SHA-256 is expected in upper-case hex and MD5 in lower case. An empty input gives an
            // empty string from Sha256Hash but the real empty-input digest from MD5Hash.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", LLib.Cryptography.Sha256Hash("abc"));
            Assert.Equal("", LLib.Cryptography.Sha256Hash(""));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", LLib.Cryptography.MD5Hash("abc"));
            Assert.Equal("d41d8cd98f00b204e9800998ecf8427e", LLib.Cryptography.MD5Hash(""));
        }

        [Fact]
        public void LicenseChecks_RefuseWhenServerCannotBeReached()
        {
            // With no license server to reach, both calls must return false with the same
            // unknown-error message. Each must also log a line that starts with its method name.
            var log = Support.CaptureLog();

            Assert.False(LLib.LICENSE.CheckLicenseKey("KEY-1", "device", out var message));
            Assert.Equal("不明なエラー", message);
            Assert.False(LLib.LICENSE.ResetLicenseKey("KEY-1", "device", out message));
            Assert.Equal("不明なエラー", message);

            Assert.Contains("CheckLicenseKey() - ", log());
            Assert.Contains("ResetLicenseKey() - ", log());
        }
    }

    public class TWLibTests
    {
        [Fact]
        public void UpdateTokenResponse_ReadsTokenFromQueryString()
        {
            // Only the oauth_token value is kept. When that key is missing, the result becomes
            // empty instead of keeping the earlier abc123.
            var wrap = new TWLib.TwitterizerWrap();
            wrap.UpdateTokenResponse("oauth_token=abc123&oauth_token_secret=xyz");
            Assert.Equal("abc123", wrap.GetTokenResponse());

            wrap.UpdateTokenResponse("oauth_token_secret=xyz");
            Assert.Equal("", wrap.GetTokenResponse());
        }
    }

    public class ULibTests
    {
        [Fact]
        public void Random_ReachesBothEndsAndNothingOutside()
        {
            // 3000 draws make a missed value practically impossible, since the chance that a given
            // one of the three never comes up is (2/3)^3000. Equality with {1, 2, 3} also proves
            // that both bounds are inclusive and that nothing outside them appears.
            var seen = Enumerable.Range(0, 3000).Select(_ => ULib.Utilities.Random(1, 3)).Distinct().OrderBy(v => v).ToList();
            Assert.Equal(new[] { 1, 2, 3 }, seen);
        }

        [Fact]
        public void REG_ValuesSurviveSaveAndFreshLoad()
        {
            // Loading from a path in a new folder is expected to give the defaults, whose consumer
            // key is the placeholder.
            ULib.REG.FilePath = Path.Combine(Support.NewFolder(), "settings.json");
            ULib.REG.Load();
            Assert.Equal("YOUR_CONSUMER_KEY", ULib.REG.Settings.ConsumerKey);

            ULib.REG.Settings.PauseBeginHour = 22;
            ULib.REG.Settings.LicenseKey = "AAAA-BBBB";
            ULib.REG.Settings.CreateAt = 1700000000000;
            ULib.REG.Settings.PauseInDuration = true;
            ULib.REG.Settings.Save();
            // The value is changed after Save so that the following Load can only bring 22 back by
            // reading the file. CreateAt is beyond int range, so it also checks that a 64-bit
            // value survives.
            ULib.REG.Settings.PauseBeginHour = 3;
            ULib.REG.Load();

            Assert.Equal(22, ULib.REG.Settings.PauseBeginHour);
            Assert.Equal("AAAA-BBBB", ULib.REG.Settings.LicenseKey);
            Assert.Equal(1700000000000, ULib.REG.Settings.CreateAt);
            Assert.True(ULib.REG.Settings.PauseInDuration);
        }

        [Fact]
        public void LOG_AppendsIntoInitLoggerFolder()
        {
            var log = Support.CaptureLog();
            ULib.LOG.AppendLog("first line");
            ULib.LOG.AppendLog("second line");
            // Each line must start with a yyyy-MM-dd HH:mm:ss stamp and a space. The pattern
            // accepts either \r\n or \n between the two lines.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d first line\r?\n.* second line", log());
        }
    }
}
