/*
 * Pairs a language name with a code string, both stored by the constructor.
 */
namespace Common.Models
{
    public class Language
    {
        public string language { get; set; }
        public string code { get; set; }

        public Language(string lang, string c)
        {
            language = lang;
            code = c;
        }
    }
}
