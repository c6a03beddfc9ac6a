/*
 * Process kinds: System 0, Transport 1, Local 2, Antivirus 3.
 */
namespace Entities
{
    public enum EProcessType
    {
        System = 0,
        Transport,
        Local,
        Antivirus
    }
}
