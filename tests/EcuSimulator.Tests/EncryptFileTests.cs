/*
 * Tests Utils.EncryptFile, which reads the named file from Utils.SaveDirectory and writes the
 * encrypted copy beside it. It returns false when the source is missing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using EcuSimulator.Utilities;
using Xunit;

namespace EcuSimulator.Tests
{
    public class EncryptFileTests : IDisposable
    {
        private readonly SaveDirectoryFixture save = new SaveDirectoryFixture();

        public void Dispose()
        {
            save.Dispose();
        }

        [Fact]
        public void EncryptedFileHoldsTheLengthThenTheSourceUnderTheKey()
        {
            byte[] source = new byte[37];
            new Random(7).NextBytes(source);
            // The fixture only names the folder, so the test creates it here.
            Directory.CreateDirectory(save.Folder);
            File.WriteAllBytes(save.Folder + "simulator.bin", source);

            Assert.True(Utils.EncryptFile("simulator.bin", "thisisnotmalware.enc"));

            byte[] encrypted = File.ReadAllBytes(save.Folder + "thisisnotmalware.enc");
            // The first 8 bytes hold the source length as an Int64. This length is what lets the
            // reader cut off the zero padding after decryption.
            Assert.Equal(source.Length, BitConverter.ToInt64(encrypted, 0));
            // With zero padding, 37 bytes fill three 16-byte AES blocks, so 48 cipher bytes follow
            // the length.
            Assert.Equal(48, encrypted.Length - 8);
            using (Aes aes = Aes.Create())
            {
                aes.Padding = PaddingMode.Zeros;
                byte[] plain = aes.CreateDecryptor(Utils.EncryptionKey, new byte[16]).TransformFinalBlock(encrypted, 8, encrypted.Length - 8);
                Assert.Equal(source, new ArraySegment<byte>(plain, 0, source.Length));
            }
        }

        [Fact]
        public void MissingSourceFails()
        {
            Directory.CreateDirectory(save.Folder);
            Assert.False(Utils.EncryptFile("simulator.bin", "thisisnotmalware.enc"));
        }
    }
}
