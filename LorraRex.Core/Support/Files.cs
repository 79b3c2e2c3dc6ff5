/*
 * Creates an empty temporary file and opens it as a stream that the system deletes once the stream
 * is closed.
 */
using System.IO;

namespace LorraRex.Core.Support
{
    public static class Files
    {
        public static FileStream CreateTempFile()
        {
            var tempFilePath = Path.GetTempFileName();
            var fileInfo = new FileInfo(tempFilePath);
            fileInfo.Attributes = FileAttributes.Temporary;

            return System.IO.File.Create(tempFilePath, 4096, FileOptions.DeleteOnClose);
        }
    }
}
