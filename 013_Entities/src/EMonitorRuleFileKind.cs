/*
 * Rule file kinds; ZipStream, value 1, is the only member.
 */
namespace Entities
{
    public enum EMonitorRuleFileKind
    {
        ZipStream = 1
    }
}
