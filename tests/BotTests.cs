using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace LWP.Tests
{
    public class BotTests : IDisposable
    {
        readonly Dictionary<string, string> seen = new Dictionary<string, string>();
        readonly Server server;

        public BotTests()
        {
            server = new Server(c =>
            {
                string path = c.Request.Url.AbsolutePath;
                lock (seen)
                {
                    seen[path + " Authorization"] = c.Request.Headers["Authorization"];
                    seen[path + " Referer"] = c.Request.Headers["Referer"];
                    seen[path + " User-Agent"] = c.Request.UserAgent;
                }
                if (path == "/dir/start") Server.Redirect(c, "end");
                else if (path == "/cross") Server.Redirect(c, "http://127.0.0.1:" + server.Port + "/dir/end");
                else if (path.StartsWith("/loop/")) Server.Redirect(c, "/loop/" + (int.Parse(path.Substring(6)) + 1));
                else if (path == "/missing") c.Response.StatusCode = 404;
                else if (path == "/raw") c.Response.OutputStream.Write(new byte[5000], 0, 5000);
                else if (path == "/slow") { Thread.Sleep(3000); Server.Reply(c, "late"); }
                else Server.Reply(c, "page " + path);
            });
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void GetFollowsRedirectsAndDropsAuthorizationOnAnotherOrigin()
        {
            Bot bot = new Bot();
            bot.Authorization = "Basic dXNlcjpwdw==";

            bot.Get(server.Url("/dir/start"));
            Assert.Equal(new Uri(server.Url("/dir/end")), bot.CurrentUri);
            Assert.Equal(HttpStatusCode.OK, bot.Status);
            Assert.True(bot.IsSuccess);
            Assert.Equal("page /dir/end", bot.Content);
            Assert.Equal("Basic dXNlcjpwdw==", seen["/dir/end Authorization"]);

            bot.Get(new Uri(server.Url("/cross")));
            Assert.Equal(server.Url("/dir/end"), seen["/cross Referer"]);
            Assert.Equal("Basic dXNlcjpwdw==", seen["/cross Authorization"]);
            Assert.Equal("127.0.0.1", bot.CurrentUri.Host);
            Assert.Null(seen["/dir/end Authorization"]);
        }

        [Fact]
        public void GetThrowsOnTooManyRedirectsAMissingPageAndAnotherScheme()
        {
            Bot bot = new Bot();

            Assert.Throws<WebException>(() => bot.Get(server.Url("/loop/0")));
            Assert.True(seen.ContainsKey("/loop/50 Referer"));
            Assert.False(seen.ContainsKey("/loop/51 Referer"));
            Assert.Throws<WebException>(() => bot.Get(server.Url("/missing")));
            Assert.Throws<ApplicationException>(() => bot.Get("ftp://localhost/file"));
        }

        [Fact]
        public void GetRawBytesStopsAfterTheChunkPastTheLimitAndKeepsThePage()
        {
            Bot bot = new Bot();
            bot.Get(server.Url("/page"));

            byte[] raw = bot.GetRawBytes(server.Url("/raw"), 1000);

            Assert.InRange(raw.Length, 1001, 2024);
            Assert.Equal("page /page", bot.Content);
            Assert.Equal(new Uri(server.Url("/page")), bot.CurrentUri);
        }

        [Fact]
        public void LoadHtmlReadsAsAPageWithoutARequest()
        {
            Bot bot = new Bot();
            bot.LoadHtml("<!doctype html><head><base href='http://localhost/base/'></head>"
                + "<body><form id='f'><input name='q'></form></body></html>", "http://localhost/page");
            bot.HackGoogle();

            Assert.StartsWith("<html><head>", bot.Content);
            Assert.True(bot.IsLastHtmlLoad);
            Assert.Equal("http://localhost/page", bot.UrlForHtmlLoad);
            Assert.True(bot.IsSuccess);
            Assert.Equal(HttpStatusCode.OK, bot.Status);
            Assert.Equal(new Uri("http://localhost/page"), bot.CurrentUri);
            Assert.Equal(new Uri("http://localhost/base/"), bot.BaseUri);
            Assert.Equal("q", bot.Document.GetElementbyId("f").SelectSingleNode("input").GetAttributeValue("name", ""));

            bot.InvalidOldData();
            Assert.False(bot.IsLastHtmlLoad);
            Assert.Null(bot.Content);
            Assert.Null(bot.CurrentUri);
        }

        [Fact]
        public void SendsTheUserAgentOfAnAliasAndTimesOut()
        {
            Bot bot = new Bot();
            bot.SetUserAgentWithAlias("Linux Konqueror");
            bot.Get(server.Url("/agent"));
            Assert.Equal("Mozilla/5.0 (compatible; Konqueror/3; Linux)", seen["/agent User-Agent"]);
            Assert.Throws<ApplicationException>(() => bot.SetUserAgentWithAlias("Unknown"));

            bot.TimeOut = 1;
            Assert.Throws<WebException>(() => bot.Get(server.Url("/slow")));
        }

        [Fact]
        public void UrlEncodeKeepsLettersDigitsUnderscoreAndDot()
        {
            Assert.Equal("aZ09_.+%2D%26%C3%A9", Bot.UrlEncode("aZ09_. -&é"));
        }

        [Fact]
        public void LogFnGetsALineForEachRequestFailedOnesToo()
        {
            Bot bot = new Bot();
            bot.LogFn = Path.GetTempFileName();
            try
            {
                bot.Get(server.Url("/page"));
                Assert.Throws<WebException>(() => bot.Get(server.Url("/missing")));

                string[] lines = File.ReadAllLines(bot.LogFn);
                Assert.Equal(2, lines.Length);
                Assert.Matches("^GET\t" + server.Url("/page") + "\t\\d+$", lines[0]);
                Assert.Matches("^GET\t" + server.Url("/missing") + "\t\\d+$", lines[1]);
            }
            finally
            {
                File.Delete(bot.LogFn);
            }
        }
    }
}
