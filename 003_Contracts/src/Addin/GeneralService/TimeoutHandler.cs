/*
 * Wraps an inner HTTP handler in a retry loop, giving every attempt its own deadline. The deadline
 * comes from the request's timeout property set through HttpRequestExtensions, or from
 * DefaultTimeout when none is set; an infinite value means no deadline. A success status returns
 * at once and a 400 stops retrying. Any other status code or exception leads to another attempt
 * until MaxRetries attempts are used, and then the last attempt's outcome is returned or thrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Vantage.SystemUpdateAddin.GeneralService
{
    public class TimeoutHandler : DelegatingHandler
    {
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(90);
        private int MaxRetries;
        private int WaitTime; //ms

        public TimeoutHandler(HttpMessageHandler innerHandler, int maxRetries = 3, int waitSeconds = 0) : base(innerHandler)
        {
            MaxRetries = maxRetries;
            // waitSeconds is converted to milliseconds; it is used only as a pause after an
            // attempt that timed out.
            WaitTime = waitSeconds * 1000;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using (var cts = GetCancellationTokenSource(request, cancellationToken))
            {
                HttpResponseMessage response = null;
                Exception exception = null;
                int retries = 0;
                // With maxRetries of zero, no attempt is made and null is returned.
                while (retries < MaxRetries)
                {
                    // Cleared on each attempt, so a later attempt that ends in a non-success
                    // response returns that response instead of rethrowing an older exception.
                    exception = null;
                    try
                    {
                        // A new linked source per attempt restarts the deadline, so the timeout
                        // applies to each try rather than to the whole loop.
                        using (var attemptCts = GetCancellationTokenSource(request, cancellationToken))
                        {
                            // When the timeout is infinite, no linked source exists and the
                            // caller's token is passed straight through.
                            response = await base.SendAsync(request, attemptCts == null ? cancellationToken : attemptCts.Token);
                        }
                        if (response.IsSuccessStatusCode)
                        {
                            return response; // no need to retry
                        }
                        if (response.StatusCode == HttpStatusCode.BadRequest)
                        {
                            // 400 Bad Request, server will reject anyway, no need to retry
                            break;
                        }
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        // A cancellation while the caller's token is still live can only come from
                        // the attempt's deadline, so it is reported as a timeout and followed by
                        // the pause. When the caller cancels, the filter fails and the general
                        // catch below records the exception instead, with no pause.
                        exception = new TimeoutException();
                        await Wait(WaitTime);
                    }
                    catch (HttpRequestException e)
                    {
                        exception = e;
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                    // Example with maxRetries 3 and waitSeconds 2: three timed-out attempts each
                    // pause 2000 ms, then the loop ends and a TimeoutException is thrown.
                    retries += 1;
                }

                //else just return the last response
                if (exception != null)
                {
                    // Only the last attempt counts: an exception from it is rethrown, otherwise
                    // its response is returned, which may carry a failing status. A 400 break also
                    // reaches this point with exception null.
                    throw exception;
                }
                return response;
            }
        }

        private async Task<bool> Wait(int WaitTime)
        {
            if (WaitTime > 0)
            {
                await Task.Delay(WaitTime);
            }
            return true;
        }

        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request's timeout property if given, otherwise the handler's DefaultTimeout value
            TimeSpan RequestTimeout = request.GetTimeout() ?? DefaultTimeout;

            if (RequestTimeout == Timeout.InfiniteTimeSpan)
            {
                //  No need to create a CTS if there's no timeout
                return null;
            }
            else
            {
                var cts = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(RequestTimeout);
                return cts;
            }
        }
    }
}
