using System.IO;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public interface IFileWrapper
    {
        void Copy(string path, string destFileName, bool overwrite);

        void Delete(string path);

        bool Exists(string filePath);

        FileStream Open(string path, FileMode mode, FileAccess access, FileShare share);
    }
}
