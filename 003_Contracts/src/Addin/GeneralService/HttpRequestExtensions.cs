/*
 * Stores and reads a per-request timeout in the request's Properties bag under one fixed key.
 * TimeoutHandler reads this value to set each attempt's cancellation deadline.
 */
using System;
using System.Net.Http;

namespace Evritra.Vantage.SystemUpdateAddin.GeneralService
{
    public static class HttpRequestExtensions
    {
        private static readonly string TimeoutPropertyKey = "RequestTimeout";
        public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // Storing null is allowed; GetTimeout then returns null and TimeoutHandler falls back
            // to its DefaultTimeout.
            request.Properties[TimeoutPropertyKey] = timeout;
        }

        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            object value = null;
            // A missing key, or a value that is not a TimeSpan, yields null rather than an
            // exception.
            if (request.Properties.TryGetValue(TimeoutPropertyKey, out value) && value is TimeSpan)
            {
                return value as TimeSpan?;
            }
            return null;
        }
    }
}
