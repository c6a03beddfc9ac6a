/*
 * Logical operator joining compound conditions: And 1, Or 2.
 */
namespace Entities
{
    public enum ECompoundLogicalOperator
    {
        And = 1,
        Or
    }
}
