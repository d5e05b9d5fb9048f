/*
 * Reads from a stream asynchronously and throws TimeoutException when the read outlasts a
 * deadline. The deadline is taken from the stream's ReadTimeout, capped by a shared default given
 * in seconds.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Vantage.SystemUpdateAddin.GeneralService
{
    public static class StreamExtension
    {
        public static int DefaultTimeout { get; set; } = 90;  // seconds

        public async static Task<int> ReadAsyncWithTimeout(this Stream stream, byte[] buffer, int offset, int count, CancellationToken token)
        {
            if (stream.CanRead && stream.CanTimeout)
            {
                int timeout = StreamExtension.DefaultTimeout;
                var readTask = stream.ReadAsync(buffer, offset, count, token);
                // The deadline is in milliseconds, and ReadTimeout is used only when it is above
                // zero and below DefaultTimeout*1000. For example, 30000 gives 30 s, while -1 or
                // 120000 fall back to 90000 with the default of 90.
                var timeoutTask = Task.Delay(stream.ReadTimeout > 0 && stream.ReadTimeout < timeout * 1000 ? stream.ReadTimeout : timeout * 1000);

                if (await Task.WhenAny(readTask, timeoutTask) == readTask)
                {
                    // read task completed
                    return await readTask;
                }
                else
                {
                    // timeout task completed
                    throw new TimeoutException();
                }
            }
            else
            {
                // Streams that cannot read or do not support timeouts get 0 back, and no read is
                // attempted.
                return 0;
            }
        }
    }
}
