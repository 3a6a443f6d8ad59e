/*
 * Tracks one reconnection episode and spaces out retries with a capped exponential backoff, timing
 * everything with a stopwatch that starts when the object is built. Each Failed call opens an
 * episode if none is open and moves the next allowed attempt later. Callers poll Ready before
 * retrying and Expired to give up once 20 s have passed since the episode's first failure, then
 * call Reset after a success. The static helpers sort HTTP status codes and WebExceptions into
 * transient and permanent failures.
 */
using System;
using System.Diagnostics;
using System.Net;

namespace EllaRel.Transport
{
    public sealed class ConnectionRecovery
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// A value of -1 means no episode is open; otherwise it holds the stopwatch milliseconds at
        /// the episode's first failure.
        /// </summary>
        private long began = -1L;
        /// <summary>
        /// Stopwatch milliseconds before which Ready is false; it starts at 0, so the first attempt
        /// is allowed at once.
        /// </summary>
        private long next;
        private int failures;

        public bool Active
        {
            get { return began >= 0L; }
        }

        public bool Expired
        {
            get { return Active && clock.ElapsedMilliseconds - began >= 20000L; }
        }

        public bool Ready
        {
            get { return clock.ElapsedMilliseconds >= next; }
        }

        public void Failed()
        {
            if (!Active)
            {
                began = clock.ElapsedMilliseconds;
            }
            // Capping the count at 4 keeps the shift below small and the delay at its 2000 ms
            // ceiling.
            failures = Math.Min(failures + 1, 4);
            // Failures 1 to 4 give delays of 250, 500, 1000 and 2000 ms. For example, a third
            // failure at 5000 ms sets next to 6000.
            next = clock.ElapsedMilliseconds + Math.Min(2000, 250 * (1 << (failures - 1)));
        }

        public void Reset()
        {
            began = -1L;
            next = 0L;
            failures = 0;
        }

        public static bool TransientStatus(int status)
        {
            switch (status)
            {
                case 0:
                case 408:
                case 429:
                case 500:
                case 502:
                case 503:
                case 504:
                    return true;
                default:
                    return false;
            }
        }

        public static bool TransientNetwork(Exception error)
        {
            WebException webError = error as WebException;
            if (webError == null)
            {
                return false;
            }
            // When the server answered, only its HTTP status counts; a 404 carried in a
            // WebException returns false whatever Status says.
            HttpWebResponse response = webError.Response as HttpWebResponse;
            if (response != null)
            {
                return TransientStatus((int)response.StatusCode);
            }
            return webError.Status == WebExceptionStatus.Timeout
                || webError.Status == WebExceptionStatus.ConnectFailure
                || webError.Status == WebExceptionStatus.ConnectionClosed
                || webError.Status == WebExceptionStatus.NameResolutionFailure
                || webError.Status == WebExceptionStatus.ReceiveFailure
                || webError.Status == WebExceptionStatus.SendFailure
                || webError.Status == WebExceptionStatus.KeepAliveFailure;
        }
    }
}
