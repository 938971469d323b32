namespace NebulaCommunication.Download
{
    /// <summary>
    /// Progress record for one URL, kept in PartialDownloader's static cache between chunks.
    /// BytesRead is the start offset of the next range request, and the download is complete when
    /// it equals TotalBytes.
    /// </summary>
    public class DownloadData
    {
        /// <summary>
        /// Path of the temporary file holding the pending download
        /// </summary>
        public string TempPath { get; set; }

        /// <summary>
        /// Bytes currently read, used to keep track of a partial download
        /// </summary>
        public long BytesRead { get; set; }

        /// <summary>
        /// Total bytes available for the current file
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// ETag of the download
        /// </summary>
        public string Etag { get; set; }


        /// <summary>
        /// The name of the source file being downloaded
        /// </summary>
        public string SourceFilename { get; set; }


        /// <summary>
        /// Is the download complete
        /// </summary>
        public bool IsDownloadComplete { get; set; }
        
    }
}
