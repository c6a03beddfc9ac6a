/*
 * Server request kinds, SQL 0 through LocalFile 4.
 */
namespace Entities
{
    public enum EServerRequestType
    {
        SQL = 0,
        EncryptionState,
        Registry,
        ActiveDirectory,
        LocalFile
    }
}
