using System.IO;

namespace DrameRex.Business.Wrappers
{
    /// <summary>
    /// Defines wrapper around .Net Directory operations
    /// </summary>
    public interface IDirectory
    {
        /// <summary>
        /// Test if a directory exists
        /// </summary>
        /// <param name="path">Path of directory to test</param>
        /// <returns>True if it exists, false if not</returns>
        bool Exists(string path);
     
        /// <summary>
        /// Get directories recursively
        /// </summary>
        /// <param name="path">Path of directory to get sub directories from</param>
        /// <param name="searchPattern">Search pattern to use</param>
        /// <param name="searchOption">Search options to use</param>
        /// <returns>A list of directories recursive from <paramref name="path"/> according to the parameters
        /// that were passed in</returns>
        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);
    }
}
