/*
 * Tells extension items (1) apart from application items (2).
 */
namespace Entities
{
    public enum EExtensionAppItemType
    {
        Extension = 1,
        Application
    }
}
