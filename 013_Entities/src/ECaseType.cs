/*
 * Case kinds: ControlSettings 1 and System 2; no member is 0.
 */
namespace Entities
{
    public enum ECaseType
    {
        ControlSettings = 1,
        System
    }
}
