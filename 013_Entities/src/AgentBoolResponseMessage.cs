/*
 * Response message that adds one boolean result to the inherited Success and Error.
 */
namespace Entities
{
    public class AgentBoolResponseMessage : AgentResponseMessage
    {
        public bool Result { get; set; }
    }
}
