using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;
using Microsoft.SharePoint;
using TK.SPTools.CAMLBuilder.Expressions;

namespace Zenvera.Service.Survey
{
    /// <summary>
    /// Builds the CAML that checks a survey response against the expected answer of a Text
    /// question. The expected answer is stored on the survey's root folder under
    /// "rauAnswer_" + the question's internal name, as an SPFieldMultiColumnValue whose entries
    /// 1..n are TextSetting strings (entry 0 is not used).
    /// </summary>
    /// <remarks>
    /// The tests are joined in order. A test whose AndOrLeft is "And" or "Or" starts a new group,
    /// joined with that operator to everything before it. Otherwise the previous test's AndOrRight
    /// ("And" or "Or") joins the test into the current group; when both are "None" the test is
    /// joined with "And". Within a group and between groups the joins apply from left to right,
    /// so "t0 And t1, then Or t2 And t3" gives ((t0 And t1) Or (t2 And t3)).
    /// </remarks>
    public static class CAMLGen
    {
        private const string answerKeyPrefix = "rauAnswer_";
        private const string andOrAnd = "And";
        private const string andOrOr = "Or";

        /// <summary>
        /// The CAML &lt;Where&gt; that a list item matches when its value of the question
        /// fieldInternalName passes the question's expected answer.
        /// </summary>
        /// <param name="fieldInternalName">The internal name of the Text question.</param>
        /// <param name="list">The survey holding the expected answer on its root folder.</param>
        /// <exception cref="ArgumentNullException">The question has no expected answer.</exception>
        public static string GetCAMLforTextFieldAnswer2(string fieldInternalName, SPList list)
        {
            return "<Where>" + CAMLGen.GetExpectedAnswerCondition(fieldInternalName, list) + "</Where>";
        }

        /// <summary>
        /// The CAML &lt;Where&gt; that only the item itemId can match, and only when its value of
        /// the question fieldInternalName passes the question's expected answer. A query with it
        /// returns one item when the response's answer is correct, none otherwise.
        /// </summary>
        /// <param name="fieldInternalName">The internal name of the Text question.</param>
        /// <param name="list">The survey holding the expected answer on its root folder.</param>
        /// <param name="itemId">The ID of the response to check.</param>
        /// <exception cref="ArgumentNullException">The question has no expected answer.</exception>
        public static string GetCAMLforTextFieldAnswer2(string fieldInternalName, SPList list, int itemId)
        {
            return "<Where><And>" +
                string.Format(CultureInfo.InvariantCulture, "<Eq><FieldRef Name='ID' /><Value Type='Counter'>{0}</Value></Eq>", itemId) +
                CAMLGen.GetExpectedAnswerCondition(fieldInternalName, list) +
                "</And></Where>";
        }

        /// <summary>
        /// The condition (without &lt;Where&gt;) built from the saved tests of the question.
        /// </summary>
        private static string GetExpectedAnswerCondition(string fieldInternalName, SPList list)
        {
            if (string.IsNullOrEmpty(fieldInternalName))
            {
                throw new ArgumentNullException("fieldInternalName");
            }

            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            List<TextSetting> tests = CAMLGen.GetTextSettings(fieldInternalName, list);
            if (tests.Count == 0)
            {
                throw new ArgumentNullException("fieldInternalName", string.Format("No expected answer is set for question '{0}' of survey '{1}'.", fieldInternalName, list.Title));
            }

            // Each group is its join operator (for every group but the first) and its condition.
            List<KeyValuePair<string, string>> groups = new List<KeyValuePair<string, string>>();
            string groupJoin = null;
            string group = CAMLGen.GetTestCondition(fieldInternalName, tests[0]);

            for (int i = 1; i < tests.Count; i++)
            {
                string condition = CAMLGen.GetTestCondition(fieldInternalName, tests[i]);
                string left = CAMLGen.GetJoin(tests[i].AndOrLeft);
                string right = CAMLGen.GetJoin(tests[i - 1].AndOrRight);

                if (left != null)
                {
                    groups.Add(new KeyValuePair<string, string>(groupJoin, group));
                    groupJoin = left;
                    group = condition;
                }
                else
                {
                    group = CAMLGen.Join(right ?? andOrAnd, group, condition);
                }
            }

            groups.Add(new KeyValuePair<string, string>(groupJoin, group));

            string result = groups[0].Value;
            for (int g = 1; g < groups.Count; g++)
            {
                result = CAMLGen.Join(groups[g].Key, result, groups[g].Value);
            }

            return result;
        }

        /// <summary>
        /// The saved tests of the question, in order; empty when none are saved.
        /// </summary>
        private static List<TextSetting> GetTextSettings(string fieldInternalName, SPList list)
        {
            List<TextSetting> tests = new List<TextSetting>();

            object stored = list.RootFolder.Properties[answerKeyPrefix + fieldInternalName];
            string settings = stored as string;
            if (string.IsNullOrEmpty(settings))
            {
                return tests;
            }

            SPFieldMultiColumnValue values = new SPFieldMultiColumnValue(settings);

            // Entry 0 is not used, the tests are entries 1..n.
            for (int i = 1; i < values.Count; i++)
            {
                if (!string.IsNullOrEmpty(values[i]))
                {
                    tests.Add(new TextSetting(values[i]));
                }
            }

            return tests;
        }

        /// <summary>
        /// The CAML comparison of one test on the question's text value.
        /// </summary>
        private static string GetTestCondition(string fieldInternalName, TextSetting test)
        {
            string element = CAMLGen.GetElementName(test.Operator);
            string fieldRef = "<FieldRef Name='" + fieldInternalName + "' />";

            if (test.Operator == CriteriaType.IsNull || test.Operator == CriteriaType.IsNotNull)
            {
                return "<" + element + ">" + fieldRef + "</" + element + ">";
            }

            return "<" + element + ">" + fieldRef +
                "<Value Type='Text'>" + SecurityElement.Escape(test.Value ?? string.Empty) + "</Value>" +
                "</" + element + ">";
        }

        /// <summary>
        /// The CAML element of a comparison.
        /// </summary>
        private static string GetElementName(CriteriaType criteria)
        {
            switch (criteria)
            {
                case CriteriaType.Eq:
                    return "Eq";
                case CriteriaType.Neq:
                    return "Neq";
                case CriteriaType.Gt:
                    return "Gt";
                case CriteriaType.Geq:
                    return "Geq";
                case CriteriaType.Lt:
                    return "Lt";
                case CriteriaType.Leq:
                    return "Leq";
                case CriteriaType.IsNull:
                    return "IsNull";
                case CriteriaType.IsNotNull:
                    return "IsNotNull";
                case CriteriaType.BeginsWith:
                    return "BeginsWith";
                case CriteriaType.Contains:
                    return "Contains";
                default:
                    throw new ArgumentOutOfRangeException("criteria", (int)criteria, "Unknown expected answer operator.");
            }
        }

        /// <summary>
        /// "And" or "Or" for a saved grouping, null for "None" (or anything else).
        /// </summary>
        private static string GetJoin(string andOr)
        {
            if (string.Equals(andOr, andOrAnd, StringComparison.OrdinalIgnoreCase))
            {
                return andOrAnd;
            }

            if (string.Equals(andOr, andOrOr, StringComparison.OrdinalIgnoreCase))
            {
                return andOrOr;
            }

            return null;
        }

        private static string Join(string andOr, string first, string second)
        {
            return "<" + andOr + ">" + first + second + "</" + andOr + ">";
        }
    }
}
