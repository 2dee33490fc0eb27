using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace LWP.Tests
{
    public class PostTests : IDisposable
    {
        string type, body;
        readonly Server server;
        readonly Bot bot = new Bot();
        readonly Uri uri;

        public PostTests()
        {
            server = new Server(c =>
            {
                type = c.Request.ContentType;
                body = Server.Body(c);
                byte[] answer = { 210, 209, 202, 213, 181, 189 }; // "已收到" in gb2312
                c.Response.ContentType = "text/html; charset=gb2312";
                c.Response.OutputStream.Write(answer, 0, answer.Length);
            });
            uri = new Uri(server.Url("/post"));
        }

        public void Dispose()
        {
            server.Dispose();
        }

        static HtmlPostField Field(string name, string value, bool isFile = false)
        {
            return new HtmlPostField { Name = name, Value = value, IsFile = isFile };
        }

        [Fact]
        public void PostsUrlEncodedAndJsonAndDecodesTheAnswerByItsCharset()
        {

            bot.Post(uri, new List<HtmlPostField> { Field("q", "a é"), Field("n", "1") });
            Assert.Equal("application/x-www-form-urlencoded", type);
            Assert.Equal("q=a+%C3%A9&n=1", body);
            Assert.Equal("已收到", bot.Content);

            bot.Post(uri, new List<HtmlPostField> { Field("data", "{\"k\":1}"), Field("x", "y") }, "json");
            Assert.StartsWith("application/json", type);
            Assert.Equal("{\"k\":1}", body);
        }

        [Fact]
        public void PostsMultipartWithTheFileNameAndContent()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "file content");
            try
            {
                bot.Post(uri, new List<HtmlPostField> {
                    Field("title", "hello"), Field("doc", path, true), Field("none", "", true)
                }, "multipart/form-data");
            }
            finally
            {
                File.Delete(path);
            }

            Assert.StartsWith("multipart/form-data; boundary=", type);
            Assert.Contains("name=\"title\"\r\n\r\nhello\r\n", body);
            Assert.Contains("name=\"doc\";filename=\"" + Path.GetFileName(path) + "\"", body);
            Assert.DoesNotContain(Path.GetDirectoryName(path), body);
            Assert.Contains("\r\n\r\nfile content\r\n", body);
            Assert.DoesNotContain("\"none\"", body);
        }

        [Fact]
        public void RejectsAnUnreadableFileAndAnUnknownEnctype()
        {
            List<HtmlPostField> missing = new List<HtmlPostField> {
                Field("doc", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), true)
            };

            Assert.Throws<ApplicationException>(() => bot.Post(uri, missing, "multipart/form-data"));
            Assert.Throws<ApplicationException>(() => bot.Post(uri, missing, "text/plain"));
        }
    }
}
