/*
 * User alerts mode: Disabled 0, Enabled 1.
 */
namespace Entities
{
    public enum EUserAlertsMode
    {
        Disabled = 0,
        Enabled
    }
}
