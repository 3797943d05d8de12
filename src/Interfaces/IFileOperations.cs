/*
 * Declares saving a memory stream under a file name and content type, returning a string.
 */
using System.IO;

namespace JALRONO.Interfaces
{
    public interface IFileOperations
    {
        string Save(string fileName, string contentType, MemoryStream stream);
    }
}
