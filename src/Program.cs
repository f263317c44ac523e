/*
 * Starts the program by uploading a local log file to blob storage.
 */
namespace AzureBlob
{
    class Program
    {
        static void Main(string[] args)
        {
            // Upload rethrows any exception, so a failure ends the program here.
            Utility.Upload();
        }
    }
}
