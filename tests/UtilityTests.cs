/*
 * Checks Utility.Upload and Utility.Download against a live blob endpoint. Each test first writes
 * the local log file, then calls Upload and checks the result, either through anonymous HTTP
 * requests or through the stream that Download returns. Tests that change the connection-string
 * variable or the registry restore them in a finally block, so the tests after them see the normal
 * setup.
 */
using Microsoft.Win32;
using Microsoft.WindowsAzure.Storage;
using System;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace AzureBlob.Tests
{
    // Runs against the storage that AZURE_STORAGE_CONNECTION_STRING names (Azurite, through
    // stubs/azurite.sh). The tests share the log file, the registry and the blob, so they stay in
    // this one class, which xunit runs one test after another.
    public class UtilityTests
    {
        /// <summary>
        /// Upload reads this fixed path. The folder must already exist, because File.WriteAllBytes
        /// does not create directories.
        /// </summary>
        const string LogFile = @"C:\d\log.txt";

        /// <summary>
        /// This is built once, from the full connection string, so it still points at the real
        /// endpoint while a test swaps the variable.
        /// </summary>
        static readonly string BlobUrl = CloudStorageAccount.Parse(
            Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING")).BlobEndpoint + "/2018-191";

        /// <summary>
        /// Encoding.UTF8.GetBytes adds no byte-order mark, so the returned bytes are exactly what
        /// is on disk and can be compared with a download byte for byte.
        /// </summary>
        static byte[] WriteLog(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            File.WriteAllBytes(LogFile, bytes);
            return bytes;
        }

        [Fact]
        public void UploadPublishesTheFileAsABlobThatAnyoneReadsButNobodyLists()
        {
            var bytes = WriteLog("first upload\n");
            Assert.True(Utility.Upload());
            using (var web = new WebClient())
            {
                // An anonymous download succeeding shows that the blob itself is publicly
                // readable.
                Assert.Equal(bytes, web.DownloadData(BlobUrl + "/Test-log2.txt"));
                Assert.Equal("application/unknown", web.ResponseHeaders["Content-Type"]);
                // Listing the container anonymously must be refused. WebClient turns the error
                // status into a WebException.
                Assert.Throws<WebException>(() => web.DownloadData(BlobUrl + "?restype=container&comp=list"));

                // Uploading different content again must replace the existing blob rather than
                // fail.
                bytes = WriteLog("second upload, other content\n");
                Assert.True(Utility.Upload());
                Assert.Equal(bytes, web.DownloadData(BlobUrl + "/Test-log2.txt"));
            }
        }

        [Fact]
        public void UploadThatCannotSetThePublicAccessThrows()
        {
            WriteLog("not published\n");
            var connectionString = Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING");
            var account = CloudStorageAccount.Parse(connectionString);
            // An account SAS may create the container and write the blob, but not set its access.
            var sas = account.GetSharedAccessSignature(new SharedAccessAccountPolicy
            {
                Permissions = SharedAccessAccountPermissions.Read | SharedAccessAccountPermissions.Write | SharedAccessAccountPermissions.Create,
                Services = SharedAccessAccountServices.Blob,
                ResourceTypes = SharedAccessAccountResourceTypes.Container | SharedAccessAccountResourceTypes.Object,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(1)
            });
            // The test relies on Upload reading this variable on every call. The SAS string
            // carries no account key.
            Environment.SetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING", "BlobEndpoint=" + account.BlobEndpoint + ";SharedAccessSignature=" + sas);
            try
            {
                Assert.Throws<StorageException>(() => Utility.Upload());
            }
            finally
            {
                // Restoring the variable lets later tests upload with full rights again.
                Environment.SetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING", connectionString);
            }
        }

        [Fact]
        public void UploadTakesTheContentTypeFromTheRegistry()
        {
            WriteLog("typed\n");
            try
            {
                // Writing under HKEY_CLASSES_ROOT needs rights to change the registry.
                Registry.ClassesRoot.CreateSubKey(".txt").SetValue("Content Type", "text/plain");
                Utility.Upload();
                using (var web = new WebClient())
                {
                    web.DownloadData(BlobUrl + "/Test-log2.txt");
                    Assert.Equal("text/plain", web.ResponseHeaders["Content-Type"]);
                }
            }
            finally
            {
                // Passing false keeps the cleanup from throwing when the key is already absent.
                Registry.ClassesRoot.DeleteSubKeyTree(".txt", false);
            }
        }

        [Fact]
        public void UploadWithoutTheLogFileThrows()
        {
            // File.Delete does not throw when the file is already missing.
            File.Delete(LogFile);
            Assert.Throws<FileNotFoundException>(() => Utility.Upload());
        }

        [Fact]
        public void DownloadReturnsTheUploadedBytesPositionedAtTheirEnd()
        {
            var bytes = WriteLog("read me back\n");
            Utility.Upload();
            using (var stream = Utility.Download())
            {
                // The stream comes back positioned at its end, so a caller must rewind it before
                // reading. ToArray ignores the position.
                Assert.Equal(stream.Length, stream.Position);
                Assert.Equal(bytes, stream.ToArray());
            }
        }
    }
}
