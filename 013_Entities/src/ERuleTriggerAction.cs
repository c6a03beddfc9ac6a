/*
 * Actions taken when a rule triggers: Prevent 1, CreateCase 2.
 */
namespace Entities
{
    public enum ERuleTriggerAction
    {
        Prevent = 1,
        CreateCase
    }
}
