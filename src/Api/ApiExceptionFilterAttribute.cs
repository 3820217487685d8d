using CatMQ.Service.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NTDLS.CatMQ.Server;
using Serilog;

namespace CatMQ.Service.Api
{
    /// <summary>
    /// Translates CatMQ server exceptions into RFC 7807 problem responses: a 404 for a missing
    /// queue, a 409 for a persistence change or a message in delivery, a 429 for a full queue,
    /// a 400 for a bad argument and a 503 for a timeout.
    /// </summary>
    internal class ApiExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            // The exception is marked handled before the switch, so every branch, including the
            // 500, replaces MVC's own error handling.
            context.ExceptionHandled = true;

            switch (context.Exception)
            {
                case CMqQueueNotFoundException notFound:
                    context.Result = Problems.NotFound("queue_not_found", notFound.Message);
                    break;
                case CMqQueuePersistenceChangeException persistence:
                    context.Result = Problems.Create(StatusCodes.Status409Conflict, "queue_persistence_immutable", persistence.Message);
                    break;
                case CMqQueueFullException full:
                    // Retry-After is in seconds. A value of "1" asks clients to back off briefly
                    // before publishing again.
                    context.HttpContext.Response.Headers.RetryAfter = "1";
                    context.Result = Problems.Create(StatusCodes.Status429TooManyRequests, "queue_full", full.Message);
                    break;
                case CMqMessageInDeliveryException inDelivery:
                    context.Result = Problems.Create(StatusCodes.Status409Conflict, "message_in_delivery", inDelivery.Message);
                    break;
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, so both also become a 400 here.
                case ArgumentException badArgument:
                    context.Result = Problems.InvalidRequest(badArgument.Message);
                    break;
                // The when filter lets cancellations the client did not cause skip this case and
                // fall through to the 500 branch. That branch also catches TaskCanceledException,
                // which is not a TimeoutException.
                case OperationCanceledException when context.HttpContext.RequestAborted.IsCancellationRequested:
                    // The client disconnected; there is no one left to receive a response.
                    context.Result = new EmptyResult();
                    break;
                // This case comes after the ArgumentException and cancellation cases. Reordering
                // matters only for exception types that derive from more than one of the cases
                // above.
                case TimeoutException:
                    context.HttpContext.Response.Headers.RetryAfter = "1";
                    context.Result = Problems.Create(StatusCodes.Status503ServiceUnavailable, "service_busy",
                        "The server is too busy to handle this request right now.");
                    break;
                default:
                    // Logging here keeps the full exception and stack trace in the service log,
                    // while the type and the stack trace are deliberately left out of the response.
                    Log.Error(context.Exception, "Unhandled error in the web API.");
                    context.Result = Problems.Create(StatusCodes.Status500InternalServerError, "internal_error", "An unexpected error occurred.");
                    break;
            }
        }
    }
}
