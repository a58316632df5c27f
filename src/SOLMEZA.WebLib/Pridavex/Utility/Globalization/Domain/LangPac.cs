namespace Pridavex.Utility.Globalization.Domain
{
    /// <summary>
    /// One language-pack record: a base (English) string and its text in one language.
    /// </summary>
    public class LangPac
    {
        /// <summary>
        /// Numbered as in Xlate's language map; 666 is the artificial language.
        /// </summary>
        public int LangId { get; set; }
        public string BaseStr { get; set; }
        public string Str { get; set; }
    }
}
