namespace BusinessLayer.DiffModel
{
    public class FileEntry
    {
        /// <summary>
        /// The installed path, such as C:\Program Files\App\App.exe.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The captured copy on this machine's disk.
        /// </summary>
        public string SourcePath { get; set; }
    }
}
