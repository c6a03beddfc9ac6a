/*
 * Response message that adds a raw byte payload, null until set.
 */
namespace Entities
{
    public class AgentBinaryResponseMessage : AgentResponseMessage
    {
        public AgentBinaryResponseMessage()
        {
            Data = null;
        }
        public byte[] Data { get; set; }
    }

}
