// Gets the page at the URL given as the argument and prints its status, final URI and forms.
using System;
using LWP;

Bot bot = new Bot();
bot.Get(args[0]);
Console.WriteLine("Status: " + bot.Status);
Console.WriteLine("CurrentUri: " + bot.CurrentUri);
int order = 0;
foreach (HtmlForm form in bot.Forms)
{
    Console.WriteLine("Form " + order++ + ": id=" + form.Id + " name=" + form.Name);
}
