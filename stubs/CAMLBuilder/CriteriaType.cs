// Stand-in for TK.SPTools.CAMLBuilder, a CAML query builder library that no package registry serves:
// only the member the code uses, the CAML comparison operators, numbered as the questionnaire answer
// settings store them. Not the library's code; see the README.
namespace TK.SPTools.CAMLBuilder.Expressions
{
    /// <summary>A CAML comparison; the name is the CAML element it writes.</summary>
    public enum CriteriaType
    {
        Eq = 0,
        Neq = 1,
        Gt = 2,
        Geq = 3,
        Lt = 4,
        Leq = 5,
        IsNull = 6,
        IsNotNull = 7,
        BeginsWith = 8,
        Contains = 9
    }
}
