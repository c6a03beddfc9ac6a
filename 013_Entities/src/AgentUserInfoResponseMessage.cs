/*
 * Response carrying an AgentV2UserInfo object in Info, alongside Success and Error.
 */
namespace Entities
{
    public class AgentUserInfoResponseMessage : AgentResponseMessage
    {
        public AgentV2UserInfo Info { get; set; }
    }
}
