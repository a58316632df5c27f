namespace Pridavex.Utility.Globalization
{
    public static class XlateExtensions
    {
        /// <summary>
        /// The string in the user's language (see Xlate.Translate).
        /// </summary>
        public static string Translate(this string translateString)
        {
            // Lets a literal translate in place, for example "Save".Translate().
            return Xlate.Translate(translateString);
        }
    }
}
