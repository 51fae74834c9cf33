// Stand-in for the ZetaLongPaths library, which no package registry serves: the folder and file calls that
// AppV5Builder makes, over System.IO, reading '\' as a folder separator.
using System.IO;

namespace ZetaLongPaths
{
    public class ZlpDirectoryInfo
    {
        private readonly string path;

        public ZlpDirectoryInfo(string path)
        {
            this.path = path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public bool Exists { get { return Directory.Exists(path); } }

        public void Create()
        {
            Directory.CreateDirectory(path);
        }
    }

    public class ZlpFileInfo
    {
        private readonly string path;

        public ZlpFileInfo(string path)
        {
            this.path = path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public bool Exists { get { return File.Exists(path); } }
        public string DirectoryName { get { return Path.GetDirectoryName(path); } }

        public void Delete()
        {
            File.Delete(path);
        }
    }
}
