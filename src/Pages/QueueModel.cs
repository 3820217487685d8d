/*
 * Backs the queue page: OnGet sets an error for an unknown queue, and three GET handlers, picked
 * by the handler query value, give the page's script JSON for the settings and counters, the
 * subscribers and the chart. Each handler answers 404 when the queue does not exist. Text shown to
 * the user passes through StaticLocalizer, and values the page writes as HTML are HTML-encoded
 * first.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Razor.Hosting;
using NTDLS.CatMQ.Server;
using NTDLS.Localization;
using System.Net;

// The queue page was compiled from Razor without its registration; this joins it to the app.
[assembly: RazorCompiledItem(typeof(CatMQ.Service.Pages.Pages_Queue), "mvc.1.0.razor-page", "/Pages/Queue.cshtml")]

namespace CatMQ.Service.Pages;

/// <summary>
/// The queue page at /queue/{QueueName}: its settings, statistics, subscribers and chart, which the
/// page's script fetches from the GET handlers below.
/// </summary>
public class QueueModel(CMqServer mqServer) : PageModel
{
    /// <summary>
    /// SupportsGet lets the route or query fill QueueName on GET requests, which every handler here
    /// answers.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string QueueName { get; set; }

    /// <summary>
    /// Written raw by the page, so the queue name inside it is HTML-encoded.
    /// </summary>
    public string ErrorMessage { get; set; }

    public void OnGet()
    {
        if (mqServer.GetQueue(QueueName) == null)
        {
            // Encoded before formatting, so a queue named <b> shows as &lt;b&gt; inside the
            // message.
            ErrorMessage = StaticLocalizer.Localize("The queue '{0}' does not exist.", [WebUtility.HtmlEncode(QueueName)]);
        }
    }

    public IActionResult OnGetQueueData()
    {
        // The pattern checks for null and names the result, which supplies the live counters
        // below.
        if (mqServer.GetQueue(QueueName) is not { } queue)
        {
            return NotFound();
        }
        // The settings come from GetQueueConfiguration, the counters from the queue object above.
        var configuration = mqServer.GetQueueConfiguration(QueueName);

        // Scheme names go through the localizer as their enum names, the throttle as milliseconds
        // (a 250 ms throttle reads "250 ms"), and MaxDeliveryAttempts 0 as Unlimited;
        // maxDeliveryAttempts is a string either way.
        return new JsonResult(new
        {
            persistenceScheme = StaticLocalizer.Localize(configuration.PersistenceScheme.ToString()),
            consumptionScheme = StaticLocalizer.Localize(configuration.ConsumptionScheme.ToString()),
            deliveryScheme = StaticLocalizer.Localize(configuration.DeliveryScheme.ToString()),
            maxOutstandingDeliveries = configuration.MaxOutstandingDeliveries,
            deliveryThrottle = StaticLocalizer.Localize("{0} ms", [configuration.DeliveryThrottle.TotalMilliseconds]),
            maxDeliveryAttempts = configuration.MaxDeliveryAttempts == 0
                ? StaticLocalizer.Localize("Unlimited") : configuration.MaxDeliveryAttempts.ToString(),
            maxMessageAge = configuration.MaxMessageAge?.ToString() ?? StaticLocalizer.Localize("None"),
            currentSubscriberCount = queue.CurrentSubscriberCount,
            queueDepth = queue.QueueDepth,
            currentOutstandingDeliveries = queue.CurrentOutstandingDeliveries,
            receivedMessageCount = queue.ReceivedMessageCount,
            deliveredMessageCount = queue.DeliveredMessageCount,
            deferredDeliveryCount = queue.DeferredDeliveryCount,
            expiredMessageCount = queue.ExpiredMessageCount,
            failedDeliveryCount = queue.FailedDeliveryCount
        });
    }

    public IActionResult OnGetQueueSubscribers()
    {
        if (mqServer.GetQueue(QueueName) == null)
        {
            return NotFound();
        }

        // The page writes the rows as HTML, and a webhook's URL is free text.
        return new JsonResult(mqServer.GetSubscribers(QueueName).Select(o => new
        {
            subscriberId = o.SubscriberId,
            remotePeer = WebUtility.HtmlEncode(o.RemotePeer),
            attemptedDeliveryCount = o.AttemptedDeliveryCount,
            successfulDeliveryCount = o.SuccessfulDeliveryCount,
            deferredDeliveryCount = o.DeferredDeliveryCount,
            consumedDeliveryCount = o.ConsumedDeliveryCount,
            failedDeliveryCount = o.FailedDeliveryCount
        }));
    }

    public IActionResult OnGetChartData()
    {
        if (mqServer.GetQueue(QueueName) == null)
        {
            return NotFound();
        }
        // One list feeds labels and both datasets, so index i in each refers to the same sample.
        var history = mqServer.GetQueueHistory(QueueName);

        // Labels keep only the time of day, so samples on different days can show the same label.
        return new JsonResult(new
        {
            labels = history.Select(o => o.Timestamp.ToString("HH:mm:ss")),
            datasets = new[]
            {
                new { label = StaticLocalizer.Localize("Depth"), data = history.Select(o => o.QueueDepth) },
                new { label = StaticLocalizer.Localize("Outstanding"), data = history.Select(o => o.CurrentOutstandingDeliveries) }
            }
        });
    }
}
