using System.Collections.Generic;
using System.IO;
using System.Linq;
using Entities;
using Entities.Encryption;
using Xunit;

namespace Security.Tests
{
    public class EncryptionKernelTests
    {
        [Fact]
        public void EncryptedFileBytesCarryFooterAndDecryptBack()
        {
            byte[] plain = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            var kernel = new EncryptionKernel();
            kernel.Prepare("tenant password");
            var encrypted = new MemoryStream();
            kernel.EncryptStream(new MemoryStream(plain), plain.Length, encrypted);
            Assert.Equal(plain.Length, encrypted.Length);
            Assert.NotEqual(plain, encrypted.ToArray());
            // StoreFooter closes the stream it writes to, as a file would be.
            kernel.StoreFooter(encrypted, plain.Length, new List<int> { 5, 9 }, new byte[20], 42);
            encrypted = new MemoryStream(encrypted.ToArray());

            var filters = new List<int>();
            Assert.True(kernel.IsEncrypted(encrypted, ref filters));
            Assert.Equal(new[] { 5, 9 }, filters);
            Assert.False(kernel.IsEncrypted(new MemoryStream(plain), ref filters));

            IEncryptionFooter footer = kernel.LoadFooter("a.txt", encrypted, 42);
            var decrypted = new MemoryStream();
            kernel.DecryptStream(encrypted, decrypted, footer, 0);
            Assert.Equal(plain, decrypted.ToArray());

            Assert.Throws<EEncrDyDiffCustomerException>(() => kernel.LoadFooter("a.txt", encrypted, 43));
        }
    }
}
