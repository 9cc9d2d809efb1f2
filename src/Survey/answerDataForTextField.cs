using System;

namespace Zenvera.Service.Survey
{
    /// <summary>
    /// The parts of one expected-answer test of a Text question, in the order a saved test holds
    /// them ("left^#operator^#value^#right^#isItemId", see TextSetting). The answer page posts one
    /// form input for each part except the last, IsItemId, so a test has
    /// GetNames().Length - 1 inputs.
    /// </summary>
    public enum answerDataForTextField
    {
        /// <summary>
        /// The And/Or that joins this test to the tests before it (hidden field hi_ddPropAndOr_n).
        /// </summary>
        AndOrLeft = 0,

        /// <summary>
        /// The comparison, as the integer of CriteriaType (hidden field hi_ddPropTest_n).
        /// </summary>
        Operator = 1,

        /// <summary>
        /// The expected text (text box tbPropValue_n).
        /// </summary>
        Value = 2,

        /// <summary>
        /// The And/Or that joins the next test to this one (hidden field hi_ddSecondAndOr_n).
        /// </summary>
        AndOrRight = 3,

        /// <summary>
        /// The optional fifth part of a saved test; the answer page posts no input for it.
        /// </summary>
        IsItemId = 4
    }
}
