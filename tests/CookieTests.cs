using System;
using Xunit;

namespace LWP.Tests
{
    public class CookieTests
    {
        [Fact]
        public void CookiesOfARedirectHopAreSentBackAndSharedWithAClone()
        {
            string sent = null;
            using Server server = new Server(c =>
            {
                if (c.Request.Url.AbsolutePath == "/login")
                {
                    c.Response.AppendHeader("Set-Cookie", "user=ann; Path=/");
                    c.Response.AppendHeader("Set-Cookie",
                        "Session=42; Expires=Wed, 01 Jan 2098 00:00:00 GMT; Path=/");
                    Server.Redirect(c, "/home");
                }
                else
                {
                    sent = c.Request.Headers["Cookie"];
                    Server.Reply(c, "home");
                }
            });
            Bot bot = new Bot();

            bot.Get(server.Url("/login"));

            Assert.Contains("user=ann", sent);
            Assert.Contains("Session=42", sent);
            Assert.Equal("ann", bot.GetCookie(server.Url("/"), "USER"));
            Assert.Equal("42", bot.GetCookie(new Uri(server.Url("/")), "session"));

            sent = null;
            bot.Clone().Get(server.Url("/home"));
            Assert.Contains("Session=42", sent);
        }
    }
}
