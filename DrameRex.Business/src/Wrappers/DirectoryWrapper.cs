using System.IO;

namespace DrameRex.Business.Wrappers
{
    #region Directory wrapper ========================================================================================
    /// <summary>
    /// Hands the calls on to <see cref="Directory"/>.
    /// </summary>
    public class DirectoryWrapper : IDirectory
    {
        /// <summary>
        /// True when path names an existing directory.
        /// </summary>
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Names of the directories under path that match searchPattern.
        /// </summary>
        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetDirectories(path, searchPattern, searchOption);
        }
    }
    #endregion
}
