/*
 * Base for response messages: a Success flag and an Error string, which starts null.
 */
namespace Entities
{
    public class AgentResponseMessage
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }
}
