/*
 * Adds nothing to the inherited credentials; only its type differs from the base.
 */
namespace Entities
{
    public class AgentGetLogNeed : AgentCredentialsRequest
    {
        public AgentGetLogNeed()
            : base()
        {
        }
    }
}
