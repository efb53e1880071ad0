/*
 * Tests small shared helpers: the INI reader and writer, DES and MD5 text helpers, the byte-size
 * formatter, and Common_Function's registry, folder-name and device-handle calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Win_Elite_App;
using Xunit;

// Mono's emulated registry and the static settings of the program (OAuth endpoints, update server)
// are shared by the test classes: they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinElite.Tests
{
    public class RWIniTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh temp file name, and Dispose removes it.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void ValuesAreReadBackFromTheFileWritten()
        {
            // Writing Name twice replaces the value in place, leaving one Name= line and one
            // [OTBPlan] header. A second instance reads the file back, so the values were written
            // to disk. Section and key lookups ignore case.
            RWIni ini = new RWIni(path);
            ini.WriteValue("OTBPlan", "Name", "Photos");
            ini.WriteValue("Setting", "Startup", "FALSE");
            ini.WriteValue("OTBPlan", "Type", "SMI");
            ini.WriteValue("OTBPlan", "Name", "Documents");

            RWIni other = new RWIni(path);
            Assert.Equal("Documents", other.ReadValue("otbplan", "NAME"));
            Assert.Equal("SMI", other.ReadValue("OTBPlan", "Type"));
            Assert.Equal("FALSE", other.ReadValue("Setting", "Startup"));
            string[] lines = File.ReadAllLines(path);
            Assert.Single(lines, l => l.StartsWith("Name="));
            Assert.Single(lines, l => l == "[OTBPlan]");
        }

        [Fact]
        public void MissingFileSectionOrKeyReadsEmpty()
        {
            RWIni ini = new RWIni(path);
            // Reading before any file exists gives "", as does an unknown section or key once the
            // file exists.
            Assert.Equal("", ini.ReadValue("Setting", "Startup"));
            ini.WriteValue("Setting", "Startup", "TRUE");
            Assert.Equal("", ini.ReadValue("Other", "Startup"));
            Assert.Equal("", ini.ReadValue("Setting", "Minimized"));
        }
    }

    public class TextEncryptTests
    {
        [Fact]
        public void EncryptedTextDecryptsBack()
        {
            // The round trip includes non-ASCII characters, and the cipher text must differ from
            // the input.
            string secret = "token-äöü-12345";
            string encrypted = TextEncrypt.desEncryptBase64(secret);
            Assert.NotEqual(secret, encrypted);
            Assert.Equal(secret, TextEncrypt.desDecryptBase64(encrypted));
        }

        [Fact]
        public void TextEncryptedWithAnotherKeyDoesNotDecrypt()
        {
            // The text is encrypted with a different 8-byte DES key and IV. Decrypting it may
            // throw on bad padding or return other text, and either outcome passes.
            DESCryptoServiceProvider des = new DESCryptoServiceProvider { Key = Encoding.ASCII.GetBytes("OTHERKEY"), IV = Encoding.ASCII.GetBytes("OTHER_IV") };
            byte[] data = Encoding.UTF8.GetBytes("a token");
            string foreign = Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            try
            {
                Assert.NotEqual("a token", TextEncrypt.desDecryptBase64(foreign));
            }
            catch (CryptographicException)
            {
            }
        }

        [Fact]
        public void MD5HasherRepeatsTheHash()
        {
            string once = TextEncrypt.MD5Hasher("password");
            // The hash is given as uppercase hex. A count of 2 equals hashing the hex string of
            // the first hash again.
            Assert.Equal("5F4DCC3B5AA765D61D8327DEB882CF99", once);
            Assert.Equal(TextEncrypt.MD5Hasher(once), TextEncrypt.MD5Hasher("password", 2));
        }
    }

    public class SizeConverterTests
    {
        [Fact]
        public void ReadableSizesUseUnitsOf1024()
        {
            Assert.Equal("512 B", SizeConverter.GetBytesReadable(512));
            // The expected text is formatted with the current culture, so it matches the local
            // decimal separator, such as "1.5 KB" or "1,5 KB".
            Assert.Equal((1.5).ToString("0.### ") + "KB", SizeConverter.GetBytesReadable(1536));
            Assert.Equal("2 GB", SizeConverter.GetBytesReadable(2L * 1024 * 1024 * 1024));
        }

        [Fact]
        public void GetBytesReadsWhatGetBytesReadableWrites()
        {
            // Formatting and then parsing returns the exact byte count for each of these sizes, up
            // to 3 TB. Unparseable text, an unknown unit and null each give 0.
            foreach (long size in new[] { 512L, 1536L, 5L * 1024 * 1024, 3L * 1024 * 1024 * 1024 * 1024 })
                Assert.Equal(size, SizeConverter.GetBytes(SizeConverter.GetBytesReadable(size)));
            Assert.Equal(0, SizeConverter.GetBytes("--"));
            Assert.Equal(0, SizeConverter.GetBytes("12 parsecs"));
            Assert.Equal(0, SizeConverter.GetBytes(null));
        }
    }

    public class CommonFunctionTests
    {
        [Fact]
        public void RegistryValuesAreSetReadAndRemoved()
        {
            Common.Common_Function common = new Common.Common_Function();
            // A unique value name keeps earlier runs from interfering. A missing value reads as
            // "", an int 1 reads back as "1", and after removal it reads "" again.
            string name = "Test" + Guid.NewGuid().ToString("N");
            Assert.Equal("", common.getRegistryValue(name));
            common.setRegistryValue(name, 1);
            Assert.Equal("1", common.getRegistryValue(name).ToString());
            common.setRegistryValue(name, "zh-TW");
            Assert.Equal("zh-TW", common.getRegistryValue(name));
            common.removeRegistryValue(name);
            Assert.Equal("", common.getRegistryValue(name));
        }

        [Fact]
        public void FolderNamesWithCharactersWindowsRefusesAreIllegal()
        {
            Common.Common_Function common = new Common.Common_Function();
            Assert.True(common.bFolderPathLegal("Photos 2024"));
            // Inner spaces and digits are allowed. An empty or blank name, path separators, the
            // characters Windows reserves, and a trailing dot or space are each refused.
            foreach (string name in new[] { "", "  ", "a/b", "a\\b", "a:b", "what?", "x*", "\"q\"", "<a>", "a|b", "dot.", "space " })
                Assert.False(common.bFolderPathLegal(name), name);
        }

        [Fact]
        public void InvalidDeviceHandlesAreRefused()
        {
            Common.Common_Function common = new Common.Common_Function();
            // IntPtr(-1) is the Windows invalid-handle value. Closing it and sending an NVMe
            // vendor command on it both return false rather than throwing.
            Assert.False(common.closeHandle(new IntPtr(-1)));
            byte[] buffer = new byte[512];
            byte[] cq = new byte[16];
            int error = 0;
            Assert.False(new NVME.NVMECmd().Nvme_Send_CommandVendor(new IntPtr(-1), 0, ref buffer, ref cq, ref error));
        }
    }
}
