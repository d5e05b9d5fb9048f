using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Vantage.SystemUpdateAddin.GeneralService
{
    /// <summary>
    /// Downloads the files of the app components (catalog, descriptions, helpers, installers): in up to
    /// Constants.MaxDownloadThread ranges at once when the server serves ranges, else in one piece, each request
    /// retried and timed out by TimeoutHandler; the file is written next to its place (TempFileExtension) and moved
    /// there once whole.
    /// </summary>
    public class DownloadManager
    {
        private const long MinPartSize = 1024 * 1024;

        /// <summary>
        /// Downloads url to dest; progress gets the percentage done. True when the whole file is at dest.
        /// </summary>
        public bool DownloadFileParallel(string url, string dest, IProgress<double> progress, CancellationToken token)
        {
            string temp = dest + Constants.TempFileExtension;
            try
            {
                return DownloadAsync(url, dest, temp, progress, token).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Download of " + url + " failed: " + e.Message);
                return false;
            }
            finally
            {
                foreach (string part in Directory.Exists(Path.GetDirectoryName(temp)) ? Directory.GetFiles(Path.GetDirectoryName(temp), Path.GetFileName(temp) + "*") : new string[0])
                {
                    File.Delete(part);
                }
            }
        }

        private async Task<bool> DownloadAsync(string url, string dest, string temp, IProgress<double> progress, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            using (var client = new HttpClient(new TimeoutHandler(new HttpClientHandler())))
            {
                long length = -1;
                bool ranges = false;
                using (var head = new HttpRequestMessage(HttpMethod.Head, url))
                using (HttpResponseMessage response = await client.SendAsync(head, token))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        length = response.Content.Headers.ContentLength ?? -1;
                        ranges = response.Headers.AcceptRanges.Contains("bytes");
                    }
                }

                int parts = ranges && length > MinPartSize ? (int)Math.Min(Constants.MaxDownloadThread, length / MinPartSize) : 1;
                long[] received = new long[parts];
                Action<int, long> report = (part, bytes) =>
                {
                    received[part] = bytes;
                    if (length > 0)
                    {
                        progress?.Report(received.Sum() * 100.0 / length);
                    }
                };
                bool[] done = await Task.WhenAll(Enumerable.Range(0, parts).Select(part =>
                {
                    long from = parts == 1 ? 0 : length / parts * part;
                    long? to = parts == 1 ? (long?)null : (part == parts - 1 ? length - 1 : length / parts * (part + 1) - 1);
                    return DownloadPartAsync(client, url, temp + part, parts == 1 ? null : new RangeHeaderValue(from, to), bytes => report(part, bytes), token);
                }));
                if (!done.All(ok => ok))
                {
                    return false;
                }

                using (FileStream output = File.Create(temp))
                {
                    for (int part = 0; part < parts; part++)
                    {
                        using (FileStream input = File.OpenRead(temp + part))
                        {
                            await input.CopyToAsync(output, 81920, token);
                        }
                    }
                }
                if (length >= 0 && new FileInfo(temp).Length != length)
                {
                    LogUtil.Logger.Error("Download of " + url + " is incomplete.");
                    return false;
                }
                if (File.Exists(dest))
                {
                    File.Delete(dest);
                }
                File.Move(temp, dest);
                progress?.Report(100);
                return true;
            }
        }

        private static async Task<bool> DownloadPartAsync(HttpClient client, string url, string file, RangeHeaderValue range, Action<long> received, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Range = range;
                request.SetTimeout(Timeout.InfiniteTimeSpan);
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        LogUtil.Logger.Error("Download of " + url + " answered " + (int)response.StatusCode);
                        return false;
                    }
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = File.Create(file))
                    {
                        byte[] buffer = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, token);
                            total += read;
                            received(total);
                        }
                    }
                    return true;
                }
            }
        }
    }
}
