/*
 * Class with no members; it carries no data at all.
 */
namespace Entities
{
    public class AgentEmptyEntity
    {
    }
}
