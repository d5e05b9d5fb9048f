/*
 * Passes each call straight to the matching static System.IO.File method, giving an IFileWrapper
 * instance that works on the real file system; nothing is checked or caught, so File's exceptions
 * reach the caller.
 */
using System.IO;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public class FileWrapper : IFileWrapper
    {
        
        public void Copy(string path, string destFileName, bool overwrite)
        {
            File.Copy(path, destFileName, overwrite);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public bool Exists(string filePath)
        {
            return File.Exists(filePath);
        }

        public FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return File.Open(path, mode, access, share);
        }
    }
}
