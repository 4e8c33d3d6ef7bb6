// Replaces the agent framework's Torritix.Client.Framework.Common.FileSystem file utility, over
// System.IO.
using System.IO;

namespace Torritix.Client.Framework.Common.FileSystem
{
    /// <summary>
    /// File operations a plugin uses.
    /// </summary>
    public interface IFileUtility
    {
        /// <summary>Whether the file exists.</summary>
        bool Exists(string path);

        /// <summary>Deletes the file.</summary>
        void Delete(string path);

        /// <summary>Writes the bytes to the file, replacing it.</summary>
        void WriteAllBytes(string path, byte[] bytes);

        /// <summary>The path of the file named by its id and type in the folder.</summary>
        string GenerateFilename(string folder, string fileId, string fileType);
    }

    /// <summary>
    /// File operations over System.IO.
    /// </summary>
    public class FileUtility : IFileUtility
    {
        /// <inheritdoc />
        public bool Exists(string path) => File.Exists(path);

        /// <inheritdoc />
        public void Delete(string path) => File.Delete(path);

        /// <inheritdoc />
        public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

        /// <inheritdoc />
        public string GenerateFilename(string folder, string fileId, string fileType) => Path.Combine(folder, $"{fileId}.{fileType}");
    }
}
