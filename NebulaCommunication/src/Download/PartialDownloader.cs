/*
 * Downloads a URL into a temp folder, in ranged chunks where it can and with one GET when the URL
 * contains the AWS marker. Progress for each URL lives in a static dictionary that every instance
 * shares under one lock, so a repeated call for the same URL resumes from the bytes already
 * written. A chunk starts from a cached entry or from a HEAD call that records ETag, length and
 * file name; a changed ETag discards the temp file and the entry. When it finishes, the temp file
 * is renamed to the server's file name if one was given.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Common.Logging;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Linq;

namespace NebulaCommunication.Download
{
    public class PartialDownloader
    {
        private static readonly ILog log = LogManager.GetLogger("PartialDownloader");

        /// <summary>
        /// Keyed by the exact request URL; an entry lives only while a chunked download is
        /// unfinished, and is removed on completion, on an ETag change or when its temp file has
        /// vanished.
        /// </summary>
        private static readonly Dictionary<string, DownloadData> urlDownloadProgress =  new Dictionary<string, DownloadData>();
        /// <summary>
        /// Guards every read and write of urlDownloadProgress; network and file work happen outside
        /// it.
        /// </summary>
        private static object sync = new object();

        private readonly HttpClient client;
        private readonly string tempDir;

        /// <summary>
        /// Matched case-insensitively as a substring of the URL; any match sends the request down
        /// the whole-file path.
        /// </summary>
        private const string awsUrl = "amazonaws";

        //defaults to 500 KB
        private uint kbBufferSize;

        /// <summary>
        /// Chunk size in bytes: the default 500 KB gives 500 × 1024 = 512000 bytes per ranged
        /// request and per read buffer.
        /// </summary>
        private long BufferSize
        {
            get { return kbBufferSize * 1024; }
        }
       


        /// <summary>
        /// A null kbBufferSize falls back to 500; tempDir is where renamed results end up.
        /// </summary>
        public PartialDownloader(HttpClient client, string tempDir, uint? kbBufferSize)
        {
            this.client = client;
            this.tempDir = tempDir;
            this.kbBufferSize = kbBufferSize ?? 500;
        }


        /// <summary>
        /// Returns the path of the finished file: the temp path when no usable source name came
        /// back, otherwise tempDir plus that name. The chunk loop repeats until a call reports
        /// completion; after an ETag change the reset returns a fresh, incomplete DownloadData, so
        /// the loop goes on and starts over with a new HEAD.
        /// </summary>
        public async Task<string> DownloadFile(string requestUri, CancellationToken cancellationToken, IEnumerable<KeyValuePair<string, string>> headers)
        {
            DownloadData data=null;

            // check to ensure we do not dl from  that url
            if (requestUri.ToLower().Contains(awsUrl))
            {
                //cant seem to be able to get the file size of an aws dl link
                log.Info("AWS not supported for partial download yet");

                //fall back on downloading the whole file
                data = await DownloadWholeFile(requestUri, cancellationToken, headers);
            }
            else
            {
                do
                {
                    //download a chunk
                    data = await DownloadChunk(requestUri, cancellationToken, headers);

                    //keep trying until it is done
                }
                while (data != null && data.IsDownloadComplete == false);
            }

            var dest = data.TempPath;
            // to get back the original name
            var sourceName = string.IsNullOrEmpty(data.SourceFilename) ? null : Path.GetFileName(data.SourceFilename);
            // Renames only when the temp file exists and the server's name is not empty, "." or
            // ".."; GetFileName above strips any directory part from it.
            if (File.Exists(data.TempPath) && !string.IsNullOrEmpty(sourceName) && sourceName != "." && sourceName != "..")
            {
                dest = Path.Combine(tempDir, sourceName);
                int i = 1;
                string filenameWithoutExt = Path.GetFileNameWithoutExtension(dest);
                string ext = Path.GetExtension(dest);

                // Avoids overwriting: if report.zip exists it tries report(1).zip, then
                // report(2).zip, and so on.
                while (File.Exists(dest))
                {
                    dest = Path.Combine(tempDir, $"{filenameWithoutExt}({i++}){ext}");
                }
                File.Move(data.TempPath, dest);
            }
            return dest;
        }

        /// <summary>
        /// Single-GET fallback: records length (0 when absent), the quote-stripped file name and
        /// the ETag, then copies the whole body into a new temp file; the result never enters the
        /// progress dictionary.
        /// </summary>
        private async Task<DownloadData> DownloadWholeFile(string url, CancellationToken cancelToken, IEnumerable<KeyValuePair<string, string>> headers)
        {
            DownloadData data = new DownloadData();
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                AppendHeaders(requestMessage, headers);

                var responseMessage = await client.SendAsync(requestMessage, cancelToken);

                await responseMessage.EnsureSuccessStatusCodeAndReadBody();

                data.TotalBytes = responseMessage.Content.Headers.ContentLength ?? 0;

                if (responseMessage.Content.Headers.ContentDisposition != null)
                {
                    var name = responseMessage.Content.Headers.ContentDisposition.FileName;
                    if (!string.IsNullOrEmpty(name))
                    {
                        data.SourceFilename = name.Replace("\"", string.Empty);
                    }
                }

                if (responseMessage.Headers.ETag != null)
                {
                    data.Etag = responseMessage.Headers.ETag.Tag;
                }

                //gen the filename
                data.TempPath = Path.Combine(tempDir, Path.GetTempFileName());
                using (var streamToReadFrom = await responseMessage.Content.ReadAsStreamAsync())
                {
                    using (var fileToWriteTo = File.OpenWrite(data.TempPath))
                    {
                        streamToReadFrom.CopyTo(fileToWriteTo);
                    }
                }
            }

            //return the data
            return data;
        }

        /// <summary>
        /// Fetches one range of url and returns the shared progress entry. A cached entry is reused
        /// only while its temp file exists; otherwise a HEAD supplies a new one. After the GET, a
        /// changed ETag resets everything; otherwise the bytes read are appended, and the entry is
        /// marked complete and removed once BytesRead equals TotalBytes.
        /// </summary>
        public async Task<DownloadData> DownloadChunk(string url, CancellationToken cancelToken, IEnumerable<KeyValuePair<string, string>> headers)
        {
            DownloadData data = null;
            // check to ensure we have not done any work with that file
            lock (sync)
            {
                if (urlDownloadProgress.ContainsKey(url))
                {
                    data = urlDownloadProgress[url];
                }
            }

            if (data != null)
            {
                //check to see if the temp file exists, if not then don't continue
                if (File.Exists(data.TempPath) == false)
                {
                    // An entry whose temp file is gone, or was never created, is dropped, so the
                    // download restarts from byte 0.
                    data = null;
                    lock (sync)
                    {
                        urlDownloadProgress.Remove(url);
                    }
                }
            }

            //no cache available
            if (data == null)
            {
                //execute the head request
                var head = await CallHead(url, headers);
                lock (sync)
                {
                    // Another download of the same URL may have added its entry meanwhile; that
                    // one is shared.
                    if (urlDownloadProgress.TryGetValue(url, out data) == false)
                    {
                        data = head;
                        urlDownloadProgress.Add(url, data);
                    }
                }
            }

            // Ranges are inclusive: with BytesRead 0 and 512000-byte chunks the request asks for
            // bytes=0-511999, and the next one for bytes=512000-1023999.
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                requestMessage.Headers.ConnectionClose = false;
                AppendHeaders(requestMessage, headers);

                //download a chunk of the file
                requestMessage.Headers.Range = new RangeHeaderValue(data.BytesRead, data.BytesRead + BufferSize - 1);

                var responseMessage = await client.SendAsync(requestMessage, cancelToken);
                await responseMessage.EnsureSuccessStatusCodeAndReadBody();

                // no need to do any work with that request, bailfast
                if (responseMessage.Headers.ETag?.Tag != data.Etag)
                {
                    //last request to the temp file, delete it
                    if (File.Exists(data.TempPath))
                    {
                        // The server's ETag differs from the one recorded at HEAD time, so the
                        // bytes already written belong to another version of the file; they and
                        // the entry are discarded.
                        File.Delete(data.TempPath);
                    }
                    //remove from cache
                    lock (sync)
                    {
                        urlDownloadProgress.Remove(url);
                    }
                    // An empty, incomplete result makes DownloadFile loop again from scratch.
                    return new DownloadData();
                }

                // Without a length on HEAD, the total comes from the ranged answer's Content-Range.
                if (data.TotalBytes == 0)
                {
                    data.TotalBytes = responseMessage.Content.Headers.ContentRange?.Length ?? 0;
                }

                //no temp file yet, create one
                if (string.IsNullOrEmpty(data.TempPath))
                {
                    // The temp file is created on the first chunk, not at HEAD time.
                    data.TempPath = Path.Combine(tempDir, Path.GetTempFileName());
                    log.Debug($"Partial download started destination file:{data.TempPath}");
                }

                using (var streamToReadFrom = await responseMessage.Content.ReadAsStreamAsync())
                {
                    using (var fileToWriteTo = File.OpenWrite(data.TempPath))
                    {
                        byte[] buffer = new byte[BufferSize];
                        // A server that ignores Range answers 200 with the whole file, which
                        // replaces what the temp file holds; the Read below then finds nothing left.
                        if (responseMessage.StatusCode == HttpStatusCode.OK)
                        {
                            fileToWriteTo.SetLength(0);
                            streamToReadFrom.CopyTo(fileToWriteTo);
                            // The whole body is written, so both counters equal the file length,
                            // which later marks the entry complete.
                            data.BytesRead = data.TotalBytes = fileToWriteTo.Length;
                        }
                        // One Read may return fewer bytes than the range asked for; BytesRead
                        // grows only by what was read, so the next Range starts right after it.
                        var bytesRead = streamToReadFrom.Read(buffer, 0, buffer.Length);
                        //append the byte read
                        data.BytesRead += bytesRead;

                        // Seeks to the end because File.OpenWrite opens at position 0 and would
                        // otherwise overwrite earlier chunks.
                        fileToWriteTo.Seek(0, SeekOrigin.End);
                        fileToWriteTo.Write(buffer, 0, bytesRead);
                        streamToReadFrom.Close();
                    }
                }
            }

            lock (sync)
            {
                // An unregistered entry is added only while bytes remain; a registered one that
                // has reached TotalBytes is marked complete and removed. Example: with TotalBytes
                // 1000000, chunks of 512000 and 488000 bring BytesRead to 1000000 and complete it.
                if (urlDownloadProgress.ContainsKey(url) == false && data.BytesRead < data.TotalBytes)
                {
                    urlDownloadProgress.Add(url, data);
                }
                else if (urlDownloadProgress.ContainsKey(url) && data.BytesRead == data.TotalBytes)
                {
                    data.IsDownloadComplete = true;
                    urlDownloadProgress.Remove(url);
                }
            }

            return data;
        }

        /// <summary>
        /// Sends a HEAD with the caller's headers and builds a new entry from its ETag, its
        /// Content-Length (0 when absent) and its quote-stripped Content-Disposition file name;
        /// BytesRead starts at 0.
        /// </summary>
        private async Task<DownloadData> CallHead(string url, IEnumerable<KeyValuePair<string, string>> headers)
        {
            DownloadData data;
            // call header
            using (var head = new HttpRequestMessage(HttpMethod.Head, url))
            {
                head.Headers.ConnectionClose = false;
                // forward auth
                AppendHeaders(head, headers);

                var headResponse = await client.SendAsync(head);
                await headResponse.EnsureSuccessStatusCodeAndReadBody();

                var eTag = headResponse.Headers.ETag?.Tag;
                var contentLength = headResponse.Content.Headers.ContentLength ?? 0;

                var filename = headResponse.Content.Headers.ContentDisposition?.FileName?.Replace("\"", string.Empty);

                data = new DownloadData()
                {
                    Etag = eTag,
                    TotalBytes = contentLength,
                    SourceFilename = filename
                };
            }
            return data;
        }

        /// <summary>
        /// Copies each caller header onto the request; a null sequence adds nothing.
        /// </summary>
        private void AppendHeaders(HttpRequestMessage message, IEnumerable<KeyValuePair<string, string>> headers)
        {
            if(headers != null)
            {
                foreach(var h in headers)
                {
                    message.Headers.Add(h.Key, h.Value);
                }
            }
        }

        /// <summary>
        /// Deletes the temp file of every unfinished download across all instances, then empties
        /// the dictionary; a file that cannot be deleted is logged and skipped, and the dictionary
        /// is still cleared.
        /// </summary>
        public static void GlobalCleanup()
        {
            try
            {
                lock (sync)
                {
                    if (urlDownloadProgress != null && urlDownloadProgress.Any())
                    {
                        foreach (var value in urlDownloadProgress.Values)
                        {
                            if (string.IsNullOrEmpty(value.TempPath) == false && File.Exists(value.TempPath) == true)
                            {
                                try
                                {
                                    File.Delete(value.TempPath);
                                }
                                catch (Exception e)
                                {
                                    log.Warn($"Could not cleanup partial download {value.TempPath}", e);
                                }
                            }
                        }
                    }

                    urlDownloadProgress.Clear();
                }
            }
            catch (Exception e)
            {
                log.Warn("Could not cleanup temp files", e);
            }
        }
    }
}
