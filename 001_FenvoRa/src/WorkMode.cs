/*
 * Lists four modes with fixed integer values; a default WorkMode equals Unknown.
 */
namespace FenvoRa
{
    public enum WorkMode
    {
        Unknown = 0,
        Install = 1,
        Uninstall = 2,
        Login = 3
    }
}
