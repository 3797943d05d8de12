using JALRONO.Interfaces;

namespace JALRONO.Platforms.Net
{
    /// <summary>
    /// Saves generated files in the app's cache folder on plain net10.0 and returns their full path.
    /// </summary>
    public class FileOperations : IFileOperations
    {
        public string Save(string fileName, string contentType, MemoryStream stream)
        {
            string path = Path.Combine(FileSystem.CacheDirectory, fileName);
            File.WriteAllBytes(path, stream.ToArray());
            return path;
        }
    }
}
