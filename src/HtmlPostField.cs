namespace LWP
{
    /// <summary>
    /// A field that Bot.Post sends.
    /// </summary>
    public class HtmlPostField
    {
        public string Name;
        /// <summary>
        /// The text sent, or with IsFile the path of the file whose content is uploaded.
        /// </summary>
        public string Value;
        public bool IsFile;
    }
}
