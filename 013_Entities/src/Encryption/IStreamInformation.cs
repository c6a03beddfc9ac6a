/*
 * Internal interface that supplies a stream's real size and checksum; DecryptStream can take one
 * as an optional argument.
 */
namespace Entities.Encryption
{
    interface IStreamInformation
    {
        long GetRealSize();
        byte[] GetCheckSum();
    }
}
