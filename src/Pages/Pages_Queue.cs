/*
 * Renders the detail page for one queue at /queue/{QueueName}. ExecuteAsync sets the title,
 * registers a "Scripts" section and writes the body HTML, and it reads only QueueName and
 * ErrorMessage from the model. The body has three tables: configuration, statistics and
 * subscribers. Their cells start as "..." or empty and are filled in the browser by the inline
 * script, which fetches the page's QueueData and QueueSubscribers handlers on load and again every
 * 5 seconds. The Delete, Purge and Remove buttons call script functions that ask for confirmation
 * and then send DELETE requests under /api/v1/queues. Every element id written into the HTML must
 * match an id the script looks up.
 */
#pragma warning disable 1591
#pragma warning disable 219
#pragma warning disable 162

namespace CatMQ.Service.Pages
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using NTDLS.Localization;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using Microsoft.AspNetCore.Mvc.TagHelpers;

    /// <summary>
    /// The {QueueName} segment puts the queue name in the page path, for example /queue/orders. The
    /// Url.Page calls below pass a QueueName value and a handler name, so they fill this same
    /// template, giving for example /queue/orders?handler=QueueData.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/queue/{QueueName}")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Queue.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Queue : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// Static, so every render shares it. It is the src attribute for the queueChart.js script
        /// element. The leading ~ marks an app-relative path, which the URL resolution tag helper
        /// rewrites to the site's base path.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/lib/chartjs/queueChart.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the tag helper context being rendered. Begin in the Scripts section assigns it,
        /// and the matching End call replaces it afterwards.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Built on first access and then reused by the page instance. The start and end
        /// writing-scope callbacks let tag helper child content be captured into a buffer instead
        /// of going straight to the response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// This field and the next one keep only the most recent tag helper instances. The Scripts
        /// section creates new ones with CreateTagHelper each time it runs.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;

        #pragma warning disable 1998
        /// <summary>
        /// Output is written strictly in call order, except for the Scripts section. DefineSection
        /// only stores its lambda, which runs when the layout asks for that section, so the script
        /// lands wherever the layout places it. Every access to Model goes through ViewData and
        /// PageContext, so PageContext must be set before this method runs.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Fills the localized format "{0} Queue" with QueueName as its only argument. For
            // example, "orders" gives "orders Queue" when the format is returned unchanged.
            ViewData["Title"] = StaticLocalizer.Localize("{0} Queue", new object[] { Model.QueueName });
            WriteLiteral("\r\n");

            DefineSection("Scripts", async () => {
                WriteLiteral("\r\n    <script>\r\n        const queueName = ");
                // Json.Serialize emits the name as a JSON string literal, quotes included, so it
                // follows `const queueName =` with no quotes added around it. For example, orders
                // is written as "orders". Quotes inside the name are escaped by the serializer, so
                // they don't end the literal.
                Write(Json.Serialize(Model.QueueName));
                WriteLiteral(@";

        window.chartDataUrl = '");
                // Url.Page with a null page name targets the current page with handler ChartData,
                // for example /queue/orders?handler=ChartData. The result is written between
                // single quotes in the script. It is assigned to window rather than to a const, so
                // it is a global that later scripts can read. Because this inline script comes
                // before the queueChart.js element, the value is already set when that file runs.
                Write(Url.Page(null, "ChartData", new {
                    Model.QueueName
                }));
                // On DOMContentLoaded the first two loads are awaited one after the other, so
                // queue data is filled before the subscriber table. After that, refreshAll runs
                // every 5000 ms (12 times a minute). It does not await either call, so each tick
                // fires both fetches concurrently, and a slow tick can overlap the next one.
                WriteLiteral(@"';

        document.addEventListener(""DOMContentLoaded"", async function () {
            await refreshQueueData();
            await refreshSubscribers();
            setInterval(refreshAll, 5000);
        });

        function refreshAll() {
            refreshQueueData();
            refreshSubscribers();
        }

        async function loadQueueData() {
            const url = '");
                // Builds the same kind of handler URL as ChartData, using handler QueueData, for
                // example /queue/orders?handler=QueueData. It is written into the script as a
                // quoted string.
                Write(Url.Page(null, "QueueData", new {
                    Model.QueueName
                }));
                // loadQueueData returns null on a non-OK status, while network and JSON parse
                // errors propagate. refreshQueueData catches those, logs them and returns early,
                // so cells keep their previous text or the initial "...". On success each q- cell
                // gets the same-named JSON property through textContent. refreshSubscribers
                // instead builds a relative query string, which the browser resolves against the
                // current page URL. The name is encoded, so "a b" becomes "a%20b". Any failure
                // there is only logged and the table is left as it was.
                WriteLiteral(@"';
            const response = await fetch(url);
            if (!response.ok) {
                console.error(""Failed to load queue data:"", response.status, response.statusText);
                return null;
            }
            return await response.json();
        }

        async function refreshQueueData() {
            let data = null;
            try {
                data = await loadQueueData();
            } catch (err) {
                console.error('Error loading queue data:', err);
            }
            if (!data) return;

            //Configuration table.
            document.getElementById('q-persistenceScheme').textContent = data.persistenceScheme;
            document.getElementById('q-consumptionScheme').textContent = data.consumptionScheme;
            document.getElementById('q-deliveryScheme').textContent = data.deliveryScheme;
            document.getElementById('q-maxOutstandingDeliveries').textContent = data.maxOutstandingDeliveries;
            document.getElementById('q-deliveryThrottle').textContent = data.deliveryThrottle;
            document.getElementById('q-maxDeliveryAttempts').textContent = data.maxDeliveryAttempts;
            document.getElementById('q-maxMessageAge').textContent = data.maxMessageAge;

            //Statistics table.
            document.getElementById('q-currentSubscriberCount').textContent = data.currentSubscriberCount;
            document.getElementById('q-queueDepth').textContent = data.queueDepth;
            document.getElementById('q-currentOutstandingDeliveries').textContent = data.currentOutstandingDeliveries;
            document.getElementById('q-receivedMessageCount').textContent = data.receivedMessageCount;
            document.getElementById('q-deliveredMessageCount').textContent = data.deliveredMessageCount;
            document.getElementById('q-deferredDeliveryCount').textContent = data.deferredDeliveryCount;
            document.getElementById('q-expiredMessageCount').textContent = data.expiredMessageCount;
            document.getElementById('q-failedDeliveryCount').textContent = data.failedDeliveryCount;
        }

        async function refreshSubscribers() {
            try {
                const url = `?handler=QueueSubscribers&queueName=${encodeURIComponent(queueName)}`;
                const response = await fetch(url, {
                    headers: { 'Accept': 'application/json' }
                });

                if (!response.ok) {
                    console.error('Failed to load subscribers. HTTP', response.status);
                    return;
                }

                const data = await response.json();
                renderSubscribers(data);
            } catch (err) {
                console.error('Error loading subscribers:', err);
            }
        }

        async function onRemoveSubscription(subscriberId) {
            const url = `/api/v1/queues/${encodeURIComponent(queueName)}/consumers/${subscriberId}`;
            const message = fmt(");
                // The localized confirmation text is embedded as a JSON string literal. fmt
                // receives subscriberId for {0} and queueName for {1}, in that order.
                Write(Json.Serialize(StaticLocalizer.Localize("Removing the subscription for '{0}' from '{1}' will cause the subscriber to fail. Continue?")));
                // If the user declines the confirmation, no request is sent. The DELETE is sent
                // with same-origin credentials, so the browser includes cookies for this origin,
                // and with the x-catmq-ui header. A non-OK response shows an alert and changes
                // nothing. Success refreshes only the subscriber table, so the removed row
                // disappears without waiting for the next 5 second tick.
                WriteLiteral(@", subscriberId, queueName);

            const ok = await showConfirmModal(message);
            if (!ok) return;

            try {
                const response = await fetch(url, {
                    method: ""DELETE"",
                    credentials: 'same-origin',
                    headers: {
                        ""Accept"": ""application/json"",
                        ""x-catmq-ui"": ""1""
                    }
                });

                if (!response.ok) {
                    alert(");
                // Serializing the localized text as JSON keeps it a valid JavaScript string
                // argument to alert, even if a translation contains quotes.
                Write(Json.Serialize(StaticLocalizer.Localize("Operation failed.")));
                WriteLiteral(@");
                    return;
                }

                refreshSubscribers();
            }
            catch (error) {
                alert(fmt(");
                // The error object is formatted into the {0} placeholder. This path is reached
                // only when fetch itself throws, not when the server returns an error status.
                Write(Json.Serialize(StaticLocalizer.Localize("Operation failed: {0}")));
                WriteLiteral(@", error));
            }
        }

        async function onPurgeQueue() {
            const url = `/api/v1/queues/${encodeURIComponent(queueName)}/messages`;
            const message = fmt(");
                // The purge confirmation has one placeholder, {0}, which receives queueName.
                Write(Json.Serialize(StaticLocalizer.Localize("Purging the queue '{0}' will result in permanent message loss. Continue?")));
                // Targets the queue's messages collection rather than the queue itself. The flow
                // is the same as removal: confirm, DELETE, then alert on a non-OK status. Success
                // refreshes only the queue data, so depth and counters update while the subscriber
                // table waits for the next tick.
                WriteLiteral(@", queueName);

            const ok = await showConfirmModal(message);
            if (!ok) return;

            try {
                const response = await fetch(url, {
                    method: ""DELETE"",
                    credentials: 'same-origin',
                    headers: {
                        ""Accept"": ""application/json"",
                        ""x-catmq-ui"": ""1""
                    }
                });

                if (!response.ok) {
                    alert(");
                Write(Json.Serialize(StaticLocalizer.Localize("Operation failed.")));
                WriteLiteral(@");
                    return;
                }

                refreshQueueData();
            }
            catch (error) {
                alert(fmt(");
                Write(Json.Serialize(StaticLocalizer.Localize("Operation failed: {0}")));
                WriteLiteral(@", error));
            }
        }

        async function onDeleteQueue() {
            const url = `/api/v1/queues/${encodeURIComponent(queueName)}`;
            const message = fmt(");
                // The delete confirmation also takes only queueName, for {0}.
                Write(Json.Serialize(StaticLocalizer.Localize("Deleting the queue '{0}' will result in permanent message loss and any subscribers will fail. Continue?")));
                // Sends DELETE to the queue resource itself. On success the browser leaves this
                // page for /Queues instead of refreshing any table. On failure the user stays here
                // with an alert.
                WriteLiteral(@", queueName);

            const ok = await showConfirmModal(message);
            if (!ok) return;

            try {
                const response = await fetch(url, {
                    method: ""DELETE"",
                    credentials: 'same-origin',
                    headers: {
                        ""Accept"": ""application/json"",
                        ""x-catmq-ui"": ""1""
                    }
                });

                if (!response.ok) {
                    alert(");
                Write(Json.Serialize(StaticLocalizer.Localize("Operation failed.")));
                WriteLiteral(@");
                    return;
                }

                window.location.href = ""/Queues"";
            }
            catch (error) {
                alert(fmt(");
                Write(Json.Serialize(StaticLocalizer.Localize("Operation failed: {0}")));
                // buildRow emits eight cells in the same column order as the subscriber table
                // header. Adding or moving a column means changing both the header and this
                // template. The Remove link passes subscriberId to onRemoveSubscription as a
                // quoted string argument.
                WriteLiteral(@", error));
            }
        }

        // Build a single row of HTML for one subscriber
        function buildRow(sub) {
            return `
                <tr>
                    <td>${sub.subscriberId}</td>
                    <td>${sub.remotePeer}</td>
                    <td class=""text-end"">${sub.attemptedDeliveryCount}</td>
                    <td class=""text-end"">${sub.successfulDeliveryCount}</td>
                    <td class=""text-end"">${sub.deferredDeliveryCount}</td>
                    <td class=""text-end"">${sub.consumedDeliveryCount}</td>
                    <td class=""text-end"">${sub.failedDeliveryCount}</td>
                    <td>
                        <a class=""btn btn-danger btn-thin"" href=""javascript:void(0)"" onclick=""onRemoveSubscription('${sub.subscriberId}')"">");
                // The Remove label is localized once when the server renders the page. Every row
                // the script builds later reuses that same text.
                Write(StaticLocalizer.Localize("Remove"));
                // renderSubscribers does nothing if the tbody is missing. For anything other than
                // a non-empty array, it shows a single placeholder row whose colspan of 8 spans
                // all eight columns. Otherwise the rows are joined and replace the whole body, so
                // each refresh rebuilds the table rather than patching it.
                WriteLiteral(@"</a>
                    </td>
                </tr>`;
        }

        // Render the entire table body from the JSON array
        function renderSubscribers(subscribers) {
            const tbody = document.getElementById('subscribers-body');
            if (!tbody) return;

            if (!Array.isArray(subscribers) || subscribers.length === 0) {
                tbody.innerHTML = `
                    <tr>
                        <td colspan=""8"" class=""text-center text-muted"">
                            ");
                // The "No subscribers." text is localized at render time and baked into the
                // script, just like the Remove label.
                Write(StaticLocalizer.Localize("No subscribers."));
                WriteLiteral(@"
                        </td>
                    </tr>`;
                return;
            }

            const rowsHtml = subscribers.map(buildRow).join('');
            tbody.innerHTML = rowsHtml;
        }

    </script>
    ");
                // Opens a tag helper context for a script element with both a start and an end
                // tag. The empty async lambda is its child content, since the element has no body.
                // The long string is passed as the element's unique id.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "6f04a1047edb89b2857a928da1c54ba175dcba67b46366997d5480f37c6d15f315465", async() => {
                }
                );
                // The URL resolution helper is added first, so the app-relative ~ path in src is
                // resolved when the helpers run.
                __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
                // The script helper takes its Src from the shared static attribute. Registering
                // that attribute on the context keeps it in the rendered element.
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                // AppendVersion adds a version query value derived from the file's content to the
                // src. When queueChart.js changes, the URL changes, so browsers fetch the new file
                // instead of a cached copy.
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
                __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                // Runs the helpers added above against the context, in the order they were added.
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // If no helper set the element's content, its own child content is rendered. Here
                // that is the empty lambda, so the element stays empty.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                // Every Begin needs a matching End. End pops this context off the scope manager
                // and returns the enclosing one, which keeps later tag helper scopes correctly
                // nested.
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
            }
            );
            // The body begins here. The Scripts section defined above does not appear at this
            // point in the output.
            WriteLiteral("\r\n<div>\r\n    <div class=\"d-flex justify-content-between align-items-center mx-0 my-0\">\r\n        <div>\r\n");
            WriteLiteral("            <h5 class=\"display-6\">\r\n                ");
            Write(Model.QueueName);
            WriteLiteral("\r\n            </h5>\r\n        </div>\r\n\r\n        <div>\r\n");
            WriteLiteral("            <a href=\"/Queues\" class=\"btn btn-outline-secondary\"");
            // The back button's localized title is written as an attribute through the begin,
            // value and end attribute calls, which HTML-encode the value.
            BeginWriteAttribute("title", " title=\"", 9009, "\"", 9044, 1);
            WriteAttributeValue("", 9017, StaticLocalizer.Localize("Back to queues"), 9017, 27, false);
            EndWriteAttribute();
            WriteLiteral(">\r\n                <i class=\"bi bi-arrow-up\"></i>\r\n            </a>\r\n        </div>\r\n    </div>\r\n\r\n");
            // The alert is rendered only when ErrorMessage is not null. An empty string still
            // produces the alert box, with an empty paragraph.
            if (Model.ErrorMessage != null)
            {
                WriteLiteral("        <div class=\"alert alert-danger alert-dismissible fade show\" role=\"alert\">\r\n            <p class=\"fw-bold\">");
                Write(Html.Raw(Model.ErrorMessage));
                WriteLiteral("</p>\r\n            <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"alert\"");
                BeginWriteAttribute("aria-label", " aria-label=\"", 9413, "\"", 9444, 1);
                WriteAttributeValue("", 9426, StaticLocalizer.Localize("Close"), 9426, 18, false);
                EndWriteAttribute();
                WriteLiteral("></button>\r\n        </div>\r\n");
            }
            // The configuration card has eight header columns. Each has a localized label and an
            // info icon whose title carries a localized tooltip.
            WriteLiteral("\r\n    <div class=\"card shadow-lg\">\r\n        <div class=\"card-header\">\r\n            <h5>");
            Write(StaticLocalizer.Localize("Configuration"));
            WriteLiteral(@"</h5>
        </div>
        <div class=""card-body"">
            <div class=""table-responsive shadow-lg"">
                <table class=""table table-striped table-bordered my-0 mx-0"">
                    <thead>
                        <tr>
                            <th>");
            Write(StaticLocalizer.Localize("Persistence"));
            // Each data-bs-toggle="tooltip" icon carries its text in the title attribute. Whether
            // it shows as a styled tooltip depends on script outside this page.
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 10023, "\"", 10275, 1);
            WriteAttributeValue("", 10067, StaticLocalizer.Localize("Persistence Scheme defines whether the messages are persisted or ephemeral, where persisted messages survive service restarts and ephemeral queues lose all messages when the service is restarted."), 10067, 208, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th>");
            Write(StaticLocalizer.Localize("Consumption"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 10501, "\"", 10894, 1);
            WriteAttributeValue("", 10545, StaticLocalizer.Localize("Consumption Scheme defines how the queue will considered a message delivered. Such as \'First Consumed Subscriber\' where the message is removed once any subscriber consumes the message where \'All Subscribers Satisfied\' would require that all subscribers either consume the message or indicate that they are not interested in the message."), 10545, 349, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th>");
            Write(StaticLocalizer.Localize("Delivery"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 11117, "\"", 11399, 1);
            WriteAttributeValue("", 11161, StaticLocalizer.Localize("Delivery Scheme defines the manner in which messages are distributed to subscribers where \'Balanced\' attempts to balance the number of deliveries between subscribers and \'Random\' delivers to the subscribers in a random order."), 11161, 238, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Max. Outstanding"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 11647, "\"", 12001, 1);
            WriteAttributeValue("", 11691, StaticLocalizer.Localize("Maximum Outstanding Deliveries defines the maximum number of concurrent parallel deliveries that will be allowed. When the number of messages that are out-for-delivery reaches the limit, no further deliveries will be attempted until dispositions are returned by the subscriber or a failure occurs."), 11691, 310, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Throttle"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 12241, "\"", 12441, 1);
            WriteAttributeValue("", 12285, StaticLocalizer.Localize("Delivery Throttle defines the amount of time to delay between delivering messages from the queue. This applies to all subscribers of the queue."), 12285, 156, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Retries"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 12680, "\"", 12979, 1);
            WriteAttributeValue("", 12724, StaticLocalizer.Localize("Retries or Maximum Delivery Attempts defines the number of attempts that will be made to subscribers where the result is not consumption disposition, before the message is considered for purging or dead-lettering (depending on configuration)."), 12724, 255, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Expiration"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 13221, "\"", 13478, 1);
            WriteAttributeValue("", 13265, StaticLocalizer.Localize("Expiration defines the amount of time that any message can remain in the queue before the message is considered expired and wither purged or moved to the dead-letter-queue (depending on configuration)"), 13265, 213, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Action"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 13716, "\"", 13816, 1);
            WriteAttributeValue("", 13760, StaticLocalizer.Localize("Actions that can be performed on the queue."), 13760, 56, false);
            EndWriteAttribute();
            // The cells' q- ids must match the ids written to by refreshQueueData. The consumption
            // and delivery cells start empty, while the others show "..." until the first
            // successful load. The Delete button calls onDeleteQueue.
            WriteLiteral(@"></i>
                            </th>
                        </tr>
                    </thead>
                    <tbody>
                        <tr>
                            <td id=""q-persistenceScheme"">...</td>
                            <td id=""q-consumptionScheme""></td>
                            <td id=""q-deliveryScheme""></td>
                            <td class=""text-end"" id=""q-maxOutstandingDeliveries"">...</td>
                            <td class=""text-end"" id=""q-deliveryThrottle"">...</td>
                            <td class=""text-end"" id=""q-maxDeliveryAttempts"">...</td>
                            <td class=""text-end"" id=""q-maxMessageAge"">...</td>
                            <td class=""text-end"">
                                <a class=""btn btn-danger btn-thin"" href=""javascript:void(0)"" onclick=""onDeleteQueue()"">");
            // The Delete label is localized at render time and is the only button in the
            // configuration table.
            Write(StaticLocalizer.Localize("Delete"));
            WriteLiteral(@"</a>
                            </td>
                        </tr>
                    </tbody>
                </table>
            </div>
        </div>
    </div>

    <div class=""card shadow-lg mt-2"">
        <div class=""card-header"">
            <h5>");
            // The statistics card holds a canvas with id queueChart, then a table of nine columns
            // whose cells are filled by id.
            Write(StaticLocalizer.Localize("Queue Statistics"));
            // The canvas height of 50 is set directly on the element. Its width follows the card,
            // because the canvas has no width attribute.
            WriteLiteral("</h5>\r\n        </div>\r\n        <div class=\"card-body\">\r\n            <canvas id=\"queueChart\" height=\"50\"></canvas>\r\n            <div class=\"table-responsive shadow-lg\">\r\n                <table class=\"table table-striped table-bordered my-0 mx-0\">\r\n                    <thead>\r\n                        <tr>\r\n                            <th class=\"text-end\">\r\n                                ");
            Write(StaticLocalizer.Localize("Subscribers"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 15537, "\"", 15637, 1);
            WriteAttributeValue("", 15581, StaticLocalizer.Localize("Current number of subscribers to the queue."), 15581, 56, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">
                                ");
            Write(StaticLocalizer.Localize("Depth"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 15908, "\"", 16005, 1);
            WriteAttributeValue("", 15952, StaticLocalizer.Localize("Current number of messages in the queue."), 15952, 53, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">
                                ");
            Write(StaticLocalizer.Localize("Outstanding"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 16282, "\"", 16478, 1);
            WriteAttributeValue("", 16326, StaticLocalizer.Localize("Current number of messages that are out-for-delivery. These messages have been dispatched and are awaiting a disposition from a subscriber."), 16326, 152, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">
                                ");
            Write(StaticLocalizer.Localize("Received"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 16752, "\"", 16878, 1);
            WriteAttributeValue("", 16796, StaticLocalizer.Localize("Cumulative number of messages that have been received into the queue."), 16796, 82, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">
                                ");
            Write(StaticLocalizer.Localize("Delivered"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 17153, "\"", 17295, 1);
            WriteAttributeValue("", 17197, StaticLocalizer.Localize("Cumulative number of messages that have been delivered to subscribers from the queue."), 17197, 98, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">
                                ");
            Write(StaticLocalizer.Localize("Deferred"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 17569, "\"", 17775, 1);
            WriteAttributeValue("", 17613, StaticLocalizer.Localize("Cumulative number of messages that have been delivered to subscribers where the subscriber requested that the message be redelivered at a later time."), 17613, 162, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">
                                ");
            Write(StaticLocalizer.Localize("Expired"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 18048, "\"", 18286, 1);
            WriteAttributeValue("", 18092, StaticLocalizer.Localize("Cumulative number of messages that have expired while waiting to be delivered. Depending on the configuration, these messages are either discarded or moved to the dead-letter-queue."), 18092, 194, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">
                                ");
            Write(StaticLocalizer.Localize("Delivery Failures"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 18569, "\"", 18705, 1);
            WriteAttributeValue("", 18613, StaticLocalizer.Localize("Cumulative number of messages where delivery attempts resulted in an exception."), 18613, 92, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>

                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Action"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 18945, "\"", 19054, 1);
            WriteAttributeValue("", 18989, StaticLocalizer.Localize("Actions that can be performed on the queue messages."), 18989, 65, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                        </tr>
                    </thead>
                    <tbody>
                        <tr>
                            <td class=""text-end"" id=""q-currentSubscriberCount"">...</td>
                            <td class=""text-end""><a id=""q-queueDepth""");
            // The depth link's href has two parts: the literal "/messages/" and the escaped queue
            // name. For example, "my queue" gives /messages/my%20queue. refreshQueueData replaces
            // only the link's text through the id q-queueDepth, so the href keeps its render-time
            // value.
            BeginWriteAttribute("href", " href=\"", 19375, "\"", 19408, 2);
            WriteAttributeValue("", 19382, "/messages/", 19382, 10, true);
            WriteAttributeValue("", 19392, Uri.EscapeDataString(Model.QueueName), 19392, 16, false);
            EndWriteAttribute();
            // The remaining statistic cells carry the q- ids that refreshQueueData fills. The
            // Purge button calls onPurgeQueue.
            WriteLiteral(@">...</a></td>
                            <td class=""text-end"" id=""q-currentOutstandingDeliveries"">...</td>
                            <td class=""text-end"" id=""q-receivedMessageCount"">...</td>
                            <td class=""text-end"" id=""q-deliveredMessageCount"">...</td>
                            <td class=""text-end"" id=""q-deferredDeliveryCount"">...</td>
                            <td class=""text-end"" id=""q-expiredMessageCount"">...</td>
                            <td class=""text-end"" id=""q-failedDeliveryCount"">...</td>
                            <td class=""text-end"">
                                <a class=""btn btn-danger btn-thin"" href=""javascript:void(0)"" onclick=""onPurgeQueue()"">");
            Write(StaticLocalizer.Localize("Purge"));
            WriteLiteral(@"</a>
                            </td>
                        </tr>
                    </tbody>
                </table>
            </div>
        </div>
    </div>

    <div class=""card shadow-lg mt-2"">
        <div class=""card-header"">
            <h5>");
            // The subscribers card has eight header columns, matching the eight cells that
            // buildRow emits and the colspan of the empty-state row.
            Write(StaticLocalizer.Localize("Subscribers"));
            WriteLiteral(@"</h5>
        </div>
        <div class=""card-body"">
            <div class=""table-responsive shadow-lg"">
                <table class=""table table-striped table-bordered my-0 mx-0"">
                    <thead>
                        <tr>
                            <th>");
            // SubscriberId is the value shown in each row's first cell. The same value is passed
            // to onRemoveSubscription and placed in the removal URL.
            Write(StaticLocalizer.Localize("SubscriberId"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 20864, "\"", 21038, 1);
            WriteAttributeValue("", 20908, StaticLocalizer.Localize("Unique identifier associated with the subscriber. This id changes each time the subscriber resubscribes to the queue."), 20908, 130, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th>");
            Write(StaticLocalizer.Localize("Address"));
            WriteLiteral("</th>\r\n                            <th class=\"text-end\">");
            Write(StaticLocalizer.Localize("Attempts"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 21337, "\"", 21483, 1);
            WriteAttributeValue("", 21381, StaticLocalizer.Localize("Cumulative number of attempts that have been made to deliver messages to this subscriber."), 21381, 102, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Successful"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 21725, "\"", 21871, 1);
            WriteAttributeValue("", 21769, StaticLocalizer.Localize("Cumulative number of successful delivery attempts that have been made to this subscriber."), 21769, 102, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Deferred"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 22111, "\"", 22318, 1);
            WriteAttributeValue("", 22155, StaticLocalizer.Localize("Cumulative number of deliveries that have been made to this subscriber where the subscriber requested that the message be redelivered at a later time."), 22155, 163, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Consumed"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 22558, "\"", 22732, 1);
            WriteAttributeValue("", 22602, StaticLocalizer.Localize("Cumulative number of deliveries that have been made to this subscriber that resulted in a consumption of the message."), 22602, 130, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Delivery Failures"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 22981, "\"", 23146, 1);
            WriteAttributeValue("", 23025, StaticLocalizer.Localize("Cumulative number of delivery attempts that have been made to this subscriber that resulted in an exception."), 23025, 121, false);
            EndWriteAttribute();
            WriteLiteral(@"></i>
                            </th>
                            <th class=""text-end"">");
            Write(StaticLocalizer.Localize("Action"));
            WriteLiteral("\r\n                                <i class=\"bi bi-info-circle ms-1 text-muted\" data-bs-toggle=\"tooltip\" data-bs-placement=\"top\"");
            BeginWriteAttribute("title", "\r\n                                   title=\"", 23384, "\"", 23489, 1);
            WriteAttributeValue("", 23428, StaticLocalizer.Localize("Actions that can be performed on the subscriber."), 23428, 61, false);
            EndWriteAttribute();
            // The tbody with id subscribers-body is empty when the page is rendered.
            // renderSubscribers fills it after the first subscriber fetch, and replaces it on each
            // one after that.
            WriteLiteral(@"></i>
                            </th>
                        </tr>
                    </thead>
                    <tbody id=""subscribers-body"">
                        <!-- Filled by JS -->
                    </tbody>
                </table>
            </div>
        </div>
    </div>
</div>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked with RazorInject are set by the framework before rendering. The
        /// default! initializers only satisfy nullability checks until that happens. Url, Json and
        /// Html are the ones used when this page renders.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<QueueModel> Html { get; private set; } = default!;
        /// <summary>
        /// ViewData is a typed view of PageContext.ViewData. If PageContext is null, ViewData is
        /// null and reading Model throws a NullReferenceException.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<QueueModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<QueueModel>)PageContext?.ViewData;
        /// <summary>
        /// Model re-reads ViewData.Model on every access. The render code reads QueueName and
        /// ErrorMessage from it.
        /// </summary>
        public QueueModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
