using System.Linq;

namespace Zenvera.Service.Extensions
{
    public static class StringExtensions
    {
        /// <summary>Takes a camel cased string, seperates the words and lower cases all but the first char</summary>
        public static string ToSentence(this string Input)
        {
            // A space is inserted before every uppercase letter, then the result is trimmed and
            // all but the first character lowered. For example, ReadingQuestionnaire becomes
            // "Reading questionnaire". Empty input returns empty.
            string sentence = new string(Input.SelectMany(c => char.IsUpper(c) ? new[] { ' ', c } : new[] { c })
                                     .ToArray()).Trim();
            if (sentence.Length == 0)
                return sentence;
            return sentence.Substring(0, 1) + sentence.Substring(1).ToLower();
        }
    }
}
