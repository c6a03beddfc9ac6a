/*
 * Encryption state of a file: Decrypted 0, the default, or Encrypted 1.
 */
namespace Entities
{
    public enum FileEncryptAction
    {
        Decrypted = 0,
        Encrypted
    }
}
