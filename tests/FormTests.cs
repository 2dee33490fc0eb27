using System.Text.RegularExpressions;
using Xunit;

namespace LWP.Tests
{
    public class FormTests
    {
        [Fact]
        public void FindsFormsByIdNameOrderAndNameRegex()
        {
            Bot bot = new Bot();
            bot.LoadHtml("<html><body><form id='search'></form><form name='login'></form>"
                + "<form id='join' name='signup'></form></body></html>");

            Assert.Equal(3, bot.Forms.Count);
            HtmlForm search = bot.GetFormById("search");
            Assert.Null(search.Name);
            Assert.Same(search, bot.CurrentForm);
            Assert.Equal("join", bot.GetFormByName("signup").Id);
            Assert.Equal("login", bot.GetFormByOrder(1).Name);
            // The unnamed first form is skipped, so the first named one matches.
            Assert.Equal("login", bot.GetFormByNameRegex(new Regex("")).Name);

            Assert.Null(bot.GetFormById("missing"));
            Assert.Null(bot.CurrentForm);
        }
    }
}
