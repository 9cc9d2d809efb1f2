/*
 * Holds one text criterion: left grouping, operator, value, right grouping and an item-id flag. It
 * converts to and from a string whose parts are joined by "^#". The string constructor reads what
 * ToString writes, except that empty groupings come back as "None".
 */
using System;

using System.Linq;
using TK.SPTools.CAMLBuilder.Expressions;

namespace Zenvera.Service.Survey
{
    class TextSetting
    {

        /// <summary>
        /// left grouping
        /// </summary>
        public string AndOrLeft { get; set; }

        public CriteriaType Operator { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// right grouping
        /// </summary>
        public string AndOrRight { get; set; }

        public bool IsItemId { get; set; }

        /// <summary>
        /// Parses the text box and checkbox from deserialised string
        /// - left group, operator, value, right group, isItemId
        /// </summary>
        /// <param name="value"></param>
        public TextSetting(string value)
        {
            /// <summary>
            /// left grouping
            /// </summary>
            string szAndOrLeft;

            /// <summary>
            /// right grouping
            /// </summary>
            string szAndOrRight;
            // At least four parts are needed; a fifth, when present, sets IsItemId, otherwise it
            // stays false. For example "And^#1^#abc^#^#True" gives "And", operator value 1, "abc",
            // "None" and true.
            string[] words = value.Split(new[] { "^#" }, StringSplitOptions.None);
            szAndOrLeft = words[0];
            AndOrLeft = string.IsNullOrEmpty(szAndOrLeft) ? "None" : szAndOrLeft;
            // The operator is stored as its integer value.
            Operator = (CriteriaType) int.Parse(words[1]);
            Value = words[2];
            szAndOrRight = words[3];
            AndOrRight = string.IsNullOrEmpty(szAndOrRight) ? "None" : szAndOrRight;
            if (words.Length > 4)
                IsItemId = bool.Parse(words[4]);
        }

        public TextSetting(string andOrLeft, CriteriaType criteriaOperator, string value, string andOrRight, bool isItemId)
        {
            AndOrLeft = andOrLeft;
            Operator = criteriaOperator;
            Value = value;
            AndOrRight = andOrRight;
            IsItemId = isItemId;
        }

        public override string ToString()
        {
            // The operator is written as an integer and the flag as "True" or "False", which the
            // string constructor parses back.
            return string.Format("{0}^#{1}^#{2}^#{3}^#{4}", AndOrLeft, (int)Operator, Value, AndOrRight, IsItemId.ToString());
        }
    }
}
