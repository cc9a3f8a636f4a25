/*
 * Reads caller context from incoming WCF SOAP message headers and adds timeout helpers for tasks.
 * Each header reader looks up one header by local name and namespace, reads its text, and returns
 * null when the header is absent or empty, so callers detect a missing value by null alone. The
 * organization and authorization headers share one namespace; the partner, trace, application and
 * device headers share another. The TimeoutAfter pair races a task against a delay and either
 * passes the task's outcome through or throws TimeoutException.
 */
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Threading.Tasks;
using System;
using System.Threading;

namespace TELVANEX.Server
{
    public static class MessageHeadersExtension
    {
        public static Guid? GetOrganizationId(this MessageHeaders messageHeaders)
        {
            Guid? organizationId = null;

            // FindHeader gives the header's index, or -1 when no header matches both name and
            // namespace.
            int headerNumber = messageHeaders.FindHeader("OrganizationId", "http://cloud.gateway-vendor.example/mobimanagement");
            if (headerNumber >= 0)
            {
                string value = messageHeaders.GetReaderAtHeader(headerNumber).ReadString();
                if (!string.IsNullOrEmpty(value))
                {
                    Guid guid;
                    // The TryParse result is ignored: on failure guid is left as Guid.Empty, so
                    // the check below turns both unparseable text and the empty GUID into null.
                    Guid.TryParse(value, out guid);
                    if (guid != System.Guid.Empty)
                    {
                        organizationId = guid;
                    }
                }
            }
            return organizationId;
        }

        public static Guid? GetPartnerId(this MessageHeaders messageHeaders)
        {
            Guid? organizationId = null;

            // Same parsing rules as GetOrganizationId, but the header is looked up in the
            // namespace shared with the trace, application and device headers.
            int headerNumber = messageHeaders.FindHeader("PartnerId", "http://www.gateway-vendor.example/services/gateway");
            if (headerNumber >= 0)
            {
                string value = messageHeaders.GetReaderAtHeader(headerNumber).ReadString();
                if (!string.IsNullOrEmpty(value))
                {
                    Guid guid;
                    Guid.TryParse(value, out guid);
                    if (guid != System.Guid.Empty)
                    {
                        organizationId = guid;
                    }
                }
            }
            return organizationId;
        }


        /// <summary>
        /// Returns the header text as read, with no trimming or validation; an empty header yields
        /// null rather than an empty string.
        /// </summary>
        public static string GetTraceCorrelationId(this MessageHeaders messageHeaders)
        {
            string traceCorrelationId = null;

            int headerNumber = messageHeaders.FindHeader("TraceCorrelationId", "http://www.gateway-vendor.example/services/gateway");
            if (headerNumber >= 0)
            {
                string value = messageHeaders.GetReaderAtHeader(headerNumber).ReadString();
                if (!string.IsNullOrEmpty(value))
                {
                    traceCorrelationId = value;
                }
            }
            return traceCorrelationId;
        }

        public static string GetTraceSourceApplication(this MessageHeaders messageHeaders)
        {
            string traceSourceApplication = null;

            int headerNumber = messageHeaders.FindHeader("TraceSourceApplication", "http://www.gateway-vendor.example/services/gateway");
            if (headerNumber >= 0)
            {
                string value = messageHeaders.GetReaderAtHeader(headerNumber).ReadString();
                if (!string.IsNullOrEmpty(value))
                {
                    traceSourceApplication = value;
                }
            }
            return traceSourceApplication;
        }

        public static string GetApplication(this MessageHeaders messageHeaders)
        {
            string application = null;

            int headerNumber = messageHeaders.FindHeader("Application", "http://www.gateway-vendor.example/services/gateway");
            if (headerNumber >= 0)
            {
                string value = messageHeaders.GetReaderAtHeader(headerNumber).ReadString();
                if (!string.IsNullOrEmpty(value))
                {
                    application = value;
                }
            }
            return application;
        }

        public static string GetDeviceId(this MessageHeaders messageHeaders)
        {
            string deviceId = null;

            int headerNumber = messageHeaders.FindHeader("DeviceId", "http://www.gateway-vendor.example/services/gateway");
            if (headerNumber >= 0)
            {
                string value = messageHeaders.GetReaderAtHeader(headerNumber).ReadString();
                if (!string.IsNullOrEmpty(value))
                {
                    deviceId = value;
                }
            }
            return deviceId;
        }

        /// <summary>
        /// Header text "Bearer abc" returns "abc". The prefix test is case-sensitive, so "bearer
        /// abc" comes back unchanged, and a value of exactly "Bearer " returns an empty string
        /// rather than null.
        /// </summary>
        public static string GetAuthorization(this MessageHeaders messageHeaders)
        {
            int headerNumber = messageHeaders.FindHeader("Authorization", "http://cloud.gateway-vendor.example/mobimanagement");
            if (headerNumber >= 0)
            {
                string value = messageHeaders.GetReaderAtHeader(headerNumber).ReadString();
                if (!string.IsNullOrEmpty(value))
                {
                    if(value.StartsWith("Bearer "))
                    {
                        value = value.Substring("Bearer ".Length);
                    }
                    return value;
                }
            }

            return null;
        }
    }


    public static class Extensions
    {
        /// <summary>
        /// Task.WhenAny completes with whichever task finishes first and does not throw itself, so
        /// the outcome is decided by comparing the winner with task. Timeout.InfiniteTimeSpan waits
        /// indefinitely, and other negative timeouts make Task.Delay throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    // Cancelling stops the pending delay so its timer does not linger for the rest
                    // of the timeout.
                    timeoutCancellationTokenSource.Cancel();
                    await task;  // Very important in order to propagate exceptions
                }
                else
                {
                    // The delay won; the original task is not cancelled and keeps running, and its
                    // later result or exception is not observed here.
                    throw new TimeoutException("The operation has timed out.");
                }
            }
        }

        /// <summary>
        /// Generic twin of the method above with the same race and cancellation steps; on success
        /// it yields the task's result, and a faulted or cancelled task rethrows its own exception
        /// rather than TimeoutException.
        /// </summary>
        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    timeoutCancellationTokenSource.Cancel();
                    return await task;  // Very important in order to propagate exceptions
                }
                else
                {
                    throw new TimeoutException("The operation has timed out.");
                }
            }
        }
    }
}
