/*
 * File parse outcomes, zero-based, so a default value reads as Successful.
 */
namespace Entities
{
    public enum EFileParseResult
    {
        Successful,
        EncryptedDiffCustomer,
        ParsingError,
        CantOpenFile,
        AccessDenied,
        Unknown,
    }
}
