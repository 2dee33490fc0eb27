using HtmlAgilityPack;

namespace LWP
{
    /// <summary>
    /// A form element of the page a Bot has loaded.
    /// </summary>
    public class HtmlForm
    {
        /// <summary>
        /// The form element's id attribute, null where it has none.
        /// </summary>
        public readonly string Id;
        /// <summary>
        /// The form element's name attribute, null where it has none.
        /// </summary>
        public readonly string Name;

        public HtmlForm(HtmlNode node, Bot bot)
        {
            Id = node.GetAttributeValue("id", null);
            Name = node.GetAttributeValue("name", null);
        }
    }
}
