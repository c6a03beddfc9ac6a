/*
 * Content filter rule scopes: Text 1, Formula 2, Form 3.
 */
namespace Entities
{
    public enum EContentFilterRuleScopeType
    {
        Text = 1,
        Formula,
        Form
    }
}
