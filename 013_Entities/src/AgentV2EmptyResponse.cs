/*
 * A response shape with no members and no data.
 */
namespace Entities
{
    public class AgentV2EmptyResponse
    {
    }
}
