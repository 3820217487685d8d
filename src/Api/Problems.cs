/*
 * Builds the error responses the API returns: each pairs an HTTP status with a short
 * machine-readable code and a human title, and the exception filter maps server exceptions through
 * these helpers.
 */
using CatMQ.Service.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace CatMQ.Service.Api
{
    internal static class Problems
    {
        public static ObjectResult Create(int status, string code, string title, string? detail = null)
        {
            var result = new ObjectResult(new ProblemDto { Status = status, Code = code, Title = title, Detail = detail })
            {
                StatusCode = status
            };

            // Marks the body as problem+json instead of the default JSON media type.
            result.ContentTypes.Add("application/problem+json");
            return result;
        }

        /// <summary>
        /// A blank or whitespace-only detail is turned into null rather than sent as an empty
        /// string.
        /// </summary>
        public static ObjectResult InvalidRequest(string title, string? detail = null)
            => Create(StatusCodes.Status400BadRequest, "invalid_request", title, string.IsNullOrWhiteSpace(detail) ? null : detail);

        public static ObjectResult NotFound(string code, string title)
            => Create(StatusCodes.Status404NotFound, code, title);

        public static ObjectResult LeaseExpired()
            => Create(StatusCodes.Status409Conflict, "lease_expired", "The lease has expired, so the message may be with another consumer.");
    }
}
