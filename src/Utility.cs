using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Blob.Protocol;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AzureBlob
{
    public class Utility
    {
        #region Properties
        private static string ConnectionSting
        {
            get {
                return Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING") ?? "DefaultEndpointsProtocol=https;AccountName=examplestorageaccount;AccountKey=<storage-account-key>;EndpointSuffix=core.windows.net";
            }
        }
        #endregion

        #region Methods
        public static bool Upload()
        {
            try
            {
                // Retrieve storage account information from connection string.
                CloudStorageAccount csa = CloudStorageAccount.Parse(ConnectionSting);

                // Create a blob client for interacting with the blob service.
                CloudBlobClient blobClient = csa.CreateCloudBlobClient();

                // Create a container for organizing blobs within the storage account.
                CloudBlobContainer container = blobClient.GetContainerReference("2018-191");
                // Returns true only when this call made the container; an existing one is left as
                // it is.
                bool created = container.CreateIfNotExists();

                // Blob-level public access lets anyone read a blob by its URL but not list the
                // container.
                container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob });

                // Get a reference to the blob address, then upload the file to the blob.
                using (var fileStream = System.IO.File.Open(@"C:\d\log.txt", FileMode.Open))
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        memoryStream.Position = 0;
                        // Buffers the whole file in memory and leaves the position at its end.
                        fileStream.CopyTo(memoryStream);
                        var cloudBlockBlob = container.GetBlockBlobReference("Test-log2.txt");
                        var fileName = "log.txt";
                        var fileType = "application/unknown";
                        // "log.txt" gives ".txt"; a name with no dot is used whole, so "log" would
                        // give ".log".
                        var ext = fileName.Contains(".") ? Path.GetExtension(fileName).ToLower() : "." + fileName;
                        // The content type comes from the Windows registry; a missing key or value
                        // keeps "application/unknown".
                        using (var regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext))
                        {
                            if (regKey != null && regKey.GetValue("Content Type") != null)
                                fileType = regKey.GetValue("Content Type").ToString();
                        }

                        // Rewind after the copy, or the upload would read from the end and send no
                        // bytes.
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        cloudBlockBlob.Properties.ContentType = fileType;
                        cloudBlockBlob.UploadFromStream(memoryStream);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {

                throw;
            }
        }

        /// <summary>
        /// The stream comes back positioned after the downloaded bytes, so rewind before reading;
        /// the caller disposes it.
        /// </summary>
        public static MemoryStream Download()
        {
            // Retrieve storage account information from connection string.
            CloudStorageAccount csa = CloudStorageAccount.Parse(ConnectionSting);

            // Create a blob client for interacting with the blob service.
            CloudBlobClient blobClient = csa.CreateCloudBlobClient();

            // Get a reference to the container and the blob.
            CloudBlobContainer container = blobClient.GetContainerReference("2018-191");
            var cloudBlockBlob = container.GetBlockBlobReference("Test-log2.txt");

            var memoryStream = new MemoryStream();
            cloudBlockBlob.DownloadToStream(memoryStream);
            return memoryStream;
        }
        #endregion

    }
}
