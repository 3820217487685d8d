/*
 * Runs an in-process message queue engine: callers create queues, enqueue messages and lease them
 * to named consumers, while a background loop every 100 ms expires leases, dead-letters aged
 * messages, pushes to webhooks and records statistics samples. Every public method and the loop
 * take the single _lock, so all queue, lease and subscriber state changes happen under it. A
 * delivery ties one message to one subscriber, and the subscriber's verdict, applied by Settle,
 * removes, retries, defers or dead-letters the message into the queue's ".dlq" queue. Persistent
 * queues keep queue.json and one JSON file per message under a folder named by a hash of the
 * lowercased queue name, and Start must run first to load them. Each change calls Signal, which
 * wakes ReceiveAsync callers waiting for work.
 */
using NTDLS.CatMQ.Server.Management;
using NTDLS.CatMQ.Shared;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NTDLS.CatMQ.Server;

/// <summary>
/// A message held by a lease, until the lease is acknowledged or runs out.
/// </summary>
public class CMqLeasedMessage
{
    /// <summary>
    /// A 32-hex-digit Guid (format "N") that names the lease to AcknowledgeLease and ExtendLease.
    /// </summary>
    public string LeaseId { get; set; }
    /// <summary>
    /// Copied from the delivery when leased, so a later ExtendLease does not change the value
    /// already handed out.
    /// </summary>
    public DateTime LeaseExpiresAt { get; set; }
    /// <summary>
    /// A shallow MemberwiseClone of the stored message, so changes to its scalar properties do not
    /// reach the queue.
    /// </summary>
    public CMqEnqueuedMessageDescriptor Message { get; set; }
}

/// <summary>
/// The embedded queue engine. One lock guards all state; persistent queues keep their settings,
/// webhooks, serial counter and messages in the data folder and are loaded by Start.
/// </summary>
public partial class CMqServer(string dataPath)
{
    /// <summary>
    /// Pause between Tick passes; a waiting ReceiveAsync also re-checks at twice this when no
    /// signal arrives.
    /// </summary>
    private static readonly TimeSpan TICK = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan SAMPLE_INTERVAL = TimeSpan.FromSeconds(5);
    /// <summary>
    /// With a sample every 5 seconds and 120 kept, the history covers the last 10 minutes.
    /// </summary>
    private const int HISTORY_SAMPLES = 120;
    /// <summary>
    /// How long an expired lease is remembered, so a late acknowledgment learns it expired.
    /// </summary>
    private static readonly TimeSpan EXPIRED_LEASE_MEMORY = TimeSpan.FromHours(1);

    /// <summary>
    /// Guards every field below and all QueueState, Delivery and descriptor state reached through
    /// them.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Case-insensitive, so "Orders" and "orders" name one queue; QueueFolder lowercases the name
    /// for the same reason.
    /// </summary>
    private readonly Dictionary<string, QueueState> _queues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Live leases of all queues by lease id; pushed deliveries have no lease id and are not here.
    /// </summary>
    private readonly Dictionary<string, Delivery> _leases = [];
    /// <summary>
    /// Lease id to the time it expired, so TryGetLiveLease can answer Expired instead of NotFound
    /// until Tick forgets it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _expiredLeases = [];
    /// <summary>
    /// Each Signal completes the current task and installs a new one; asynchronous continuations
    /// keep waiters from running inline while Signal holds _lock.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Starts at DateTime.MinValue, so the first Tick takes a sample at once.
    /// </summary>
    private DateTime _nextSampleAt;
    private CancellationTokenSource _stopping;
    private Task _worker;

    internal class QueueState
    {
        public CMqQueueConfiguration Configuration;
        /// <summary>
        /// Null for an ephemeral queue.
        /// </summary>
        public string Folder;
        /// <summary>
        /// Starts at 1 and is saved in queue.json, so serial numbers keep rising across restarts.
        /// </summary>
        public ulong NextSerialNumber = 1;
        /// <summary>
        /// Add appends with rising serial numbers, so the list stays in serial order, which
        /// FirstAfter's binary search needs.
        /// </summary>
        public List<CMqEnqueuedMessageDescriptor> Messages = [];
        /// <summary>
        /// Both leased and pushed deliveries; its count is what MaxOutstandingDeliveries limits.
        /// </summary>
        public HashSet<Delivery> Deliveries = [];
        /// <summary>
        /// Keyed ordinally by consumer name, so unlike queue names these are case-sensitive.
        /// </summary>
        public Dictionary<string, CMqSubscriberDescriptor> LeaseConsumers = new(StringComparer.Ordinal);
        public Dictionary<string, CMqSubscriberDescriptor> Webhooks = new(StringComparer.Ordinal);
        /// <summary>
        /// Running counters only; Describe copies them and fills in the live depth and counts.
        /// </summary>
        public CMqQueueDescriptor Stats = new();
        public Queue<CMqQueueStatisticsSample> History = new();
        /// <summary>
        /// Compared with DeliveryThrottle; the default MinValue lets the first delivery through.
        /// </summary>
        public DateTime LastDeliveryAt;

        /// <summary>
        /// A lazy view, lease consumers first, over both subscriber maps.
        /// </summary>
        public IEnumerable<CMqSubscriberDescriptor> Subscribers => LeaseConsumers.Values.Concat(Webhooks.Values);
    }

    /// <summary>
    /// A message out for delivery to one subscriber: leased (with a lease id) or being pushed.
    /// </summary>
    internal class Delivery
    {
        /// <summary>
        /// Null for a webhook push, which is then never entered in _leases.
        /// </summary>
        public string LeaseId;
        public QueueState Queue;
        public CMqEnqueuedMessageDescriptor Message;
        public CMqSubscriberDescriptor Subscriber;
        /// <summary>
        /// Set to start time plus lease length, moved by ExtendLease, and swept by Tick once
        /// reached.
        /// </summary>
        public DateTime ExpiresAt;
    }

    private record StoredWebhook(string Name, CMqWebhookSettings Settings, string Secret);
    /// <summary>
    /// The message bodies are not in here; each message has its own file under messages.
    /// </summary>
    private record StoredQueue(CMqQueueConfiguration Configuration, ulong NextSerialNumber, List<StoredWebhook> Webhooks);

    #region Start and stop.

    /// <summary>
    /// Loads under the lock before the worker starts, so the first Tick sees the loaded queues.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            Load();
        }
        _stopping = new CancellationTokenSource();
        _worker = Task.Run(() => RunAsync(_stopping.Token));
    }

    /// <summary>
    /// Blocks until the running Tick and delay end; the null checks let Stop run before Start.
    /// </summary>
    public void Stop()
    {
        _stopping?.Cancel();
        _worker?.Wait();
    }

    /// <summary>
    /// A failing Tick is logged and the loop goes on, so one bad pass does not stop lease expiry;
    /// the cancelled delay is swallowed and the loop condition ends it.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Queue engine background work failed: {ex}");
            }
            try { await Task.Delay(TICK, cancellationToken); }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// The background work: lease expiry, aged messages, webhook pushes and the statistics history.
    /// </summary>
    private void Tick()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // Snapshot with ToList, because ExpireLease removes entries from _leases.
            foreach (var delivery in _leases.Values.Where(o => o.ExpiresAt <= now).ToList())
            {
                ExpireLease(delivery);
            }
            // After an hour the id is forgotten, and a late acknowledgment then gets NotFound.
            foreach (var leaseId in _expiredLeases.Where(o => o.Value + EXPIRED_LEASE_MEMORY <= now).Select(o => o.Key).ToList())
            {
                _expiredLeases.Remove(leaseId);
            }

            // Decided once per pass, so every queue's sample carries the same time.
            bool sample = now >= _nextSampleAt;
            if (sample)
            {
                _nextSampleAt = now + SAMPLE_INTERVAL;
            }

            foreach (var queue in _queues.Values.ToList())
            {
                // A null MaxMessageAge means messages never age out.
                if (queue.Configuration.MaxMessageAge is TimeSpan age)
                {
                    // Only unheld messages age out; with a 10-minute age, a message stamped 12:00
                    // goes at the first tick at or after 12:10. Add restamps a dead-lettered
                    // message, so its age restarts in the dead-letter queue.
                    foreach (var message in queue.Messages.Where(o => o.Holders.Count == 0 && o.Timestamp + age <= now).ToList())
                    {
                        queue.Stats.ExpiredMessageCount++;
                        DeadLetter(queue, message);
                    }
                }

                PushWebhooks(queue, now);

                if (sample)
                {
                    queue.History.Enqueue(new(now, queue.Messages.Count, queue.Deliveries.Count));
                    // Drops the oldest sample once there are more than HISTORY_SAMPLES.
                    if (queue.History.Count > HISTORY_SAMPLES)
                    {
                        queue.History.Dequeue();
                    }
                }
            }
        }
    }

    #endregion

    #region Persistence.

    private static readonly JsonSerializerOptions jsonOptions = new() { WriteIndented = true };

    private static void WriteJson(string path, object value)
    {
        // Written aside and moved over, so a crash mid-write leaves the previous file whole.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, jsonOptions));
        // Move with overwrite replaces the old file in one step.
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// Serial 42 becomes "00000000000000000042.json"; 20 digits fit any ulong, so name order
    /// matches numeric order.
    /// </summary>
    private static string MessageFile(QueueState queue, ulong serialNumber)
        => Path.Combine(queue.Folder, "messages", $"{serialNumber:D20}.json");

    /// <summary>
    /// The folder is the 64-character lowercase hex SHA-256 of the lowercased name, so no character
    /// of the name reaches the path.
    /// </summary>
    private string QueueFolder(string queueName)
        => Path.Combine(dataPath, "queues", Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(queueName.ToLowerInvariant()))));

    /// <summary>
    /// Lease consumers are not written; after a restart each is registered again by its next
    /// ReceiveAsync.
    /// </summary>
    private static void SaveQueue(QueueState queue)
    {
        if (queue.Folder == null)
        {
            return;
        }
        // Also creates the messages folder that Load and PurgeQueue enumerate.
        Directory.CreateDirectory(Path.Combine(queue.Folder, "messages"));
        WriteJson(Path.Combine(queue.Folder, "queue.json"), new StoredQueue(queue.Configuration, queue.NextSerialNumber,
            queue.Webhooks.Values.Select(o => new StoredWebhook(o.ConsumerName, o.Webhook.Settings, o.Secret)).ToList()));
    }

    /// <summary>
    /// System.Text.Json skips the internal Holders and DoneBy fields, so loaded messages come back
    /// with no holders and nobody done, and no lease survives a restart.
    /// </summary>
    private void Load()
    {
        var root = Path.Combine(dataPath, "queues");
        if (!Directory.Exists(root))
        {
            return;
        }

        // Folders without a queue.json are skipped.
        foreach (var folder in Directory.GetDirectories(root).Where(o => File.Exists(Path.Combine(o, "queue.json"))))
        {
            var stored = JsonSerializer.Deserialize<StoredQueue>(File.ReadAllText(Path.Combine(folder, "queue.json")), jsonOptions);
            var queue = new QueueState { Configuration = stored.Configuration, Folder = folder, NextSerialNumber = stored.NextSerialNumber };
            foreach (var webhook in stored.Webhooks)
            {
                // Restored webhooks get new SubscriberId and ConsumerId values from the
                // descriptor's initializers.
                queue.Webhooks[webhook.Name] = new CMqSubscriberDescriptor
                {
                    ConsumerName = webhook.Name,
                    Webhook = new CMqWebhookDescriptor { Name = webhook.Name, Settings = webhook.Settings },
                    Secret = webhook.Secret
                };
            }
            // The file names are zero-padded serial numbers, so their order is the queue's order.
            queue.Messages.AddRange(Directory.GetFiles(Path.Combine(folder, "messages"), "*.json").Order()
                .Select(o => JsonSerializer.Deserialize<CMqEnqueuedMessageDescriptor>(File.ReadAllText(o))));
            _queues[queue.Configuration.QueueName] = queue;
        }

        // An ephemeral dead-letter queue of a persistent queue is made anew.
        foreach (var queue in _queues.Values.ToList())
        {
            // Here the configuration asks for a dead-letter queue that was not on disk, so it is
            // created empty.
            if (DeadLetterConfigurationOf(queue.Configuration) is { } deadLetter && !_queues.ContainsKey(deadLetter.QueueName))
            {
                Upsert(deadLetter);
            }
        }
    }

    #endregion

    #region Queues.

    /// <summary>
    /// Throws CMqQueueNotFoundException for an unknown name, which the public methods pass on.
    /// </summary>
    private QueueState Find(string queueName)
        => _queues.TryGetValue(queueName, out var queue) ? queue : throw new CMqQueueNotFoundException(queueName);

    /// <summary>
    /// "Orders" yields "Orders.dlq" with only persistence and maximum age taken from the
    /// dead-letter settings; null when there are none.
    /// </summary>
    private static CMqQueueConfiguration DeadLetterConfigurationOf(CMqQueueConfiguration configuration)
        => configuration.DeadLetterConfiguration is not { } deadLetter ? null
            : new CMqQueueConfiguration(configuration.QueueName + ".dlq")
            {
                IsDeadLetter = true,
                PersistenceScheme = deadLetter.PersistenceScheme,
                MaxMessageAge = deadLetter.MaxMessageAge
            };

    /// <summary>
    /// Null when no dead-letter queue is configured or none exists under that name.
    /// </summary>
    private QueueState DeadLetterQueueOf(QueueState queue)
        => DeadLetterConfigurationOf(queue.Configuration) is { } deadLetter ? _queues.GetValueOrDefault(deadLetter.QueueName) : null;

    private CMqQueueDescriptor Describe(QueueState queue)
    {
        var descriptor = queue.Stats.Copy();
        descriptor.QueueName = queue.Configuration.QueueName;
        descriptor.QueueDepth = queue.Messages.Count;
        descriptor.CurrentOutstandingDeliveries = queue.Deliveries.Count;
        descriptor.CurrentSubscriberCount = queue.LeaseConsumers.Count + queue.Webhooks.Count;
        return descriptor;
    }

    /// <summary>
    /// Returns null for an unknown queue, where GetQueueConfiguration and GetQueueHistory throw.
    /// </summary>
    public CMqQueueDescriptor GetQueue(string queueName)
    {
        lock (_lock)
        {
            return _queues.TryGetValue(queueName, out var queue) ? Describe(queue) : null;
        }
    }

    public ReadOnlyCollection<CMqQueueDescriptor> GetQueues()
    {
        lock (_lock)
        {
            return _queues.Values.Select(Describe).ToList().AsReadOnly();
        }
    }

    public CMqQueueConfiguration GetQueueConfiguration(string queueName)
    {
        lock (_lock)
        {
            return Find(queueName).Configuration.Copy();
        }
    }

    public List<CMqQueueStatisticsSample> GetQueueHistory(string queueName)
    {
        lock (_lock)
        {
            return Find(queueName).History.ToList();
        }
    }

    /// <summary>
    /// Creates a queue, or updates an existing one in place (its persistence cannot change), with
    /// its dead-letter queue when the configuration has one.
    /// </summary>
    public void CreateQueue(CMqQueueConfiguration configuration)
    {
        lock (_lock)
        {
            var deadLetter = DeadLetterConfigurationOf(configuration);
            // Both the queue and its dead-letter queue are checked before anything changes, so a
            // refused persistence change leaves both untouched.
            foreach (var changed in new[] { configuration, deadLetter })
            {
                if (changed != null && _queues.TryGetValue(changed.QueueName, out var existing)
                    && existing.Configuration.PersistenceScheme != changed.PersistenceScheme)
                {
                    throw new CMqQueuePersistenceChangeException(changed.QueueName);
                }
            }

            var queue = Upsert(configuration);
            if (deadLetter != null)
            {
                Upsert(deadLetter);
            }
            else if (!queue.Configuration.IsDeadLetter && _queues.TryGetValue(configuration.QueueName + ".dlq", out var orphan)
                && orphan.Configuration.IsDeadLetter)
            {
                RemoveQueue(orphan);
            }
        }
    }

    /// <summary>
    /// Works on a copy, so later edits to the caller's configuration object do not reach the queue.
    /// </summary>
    private QueueState Upsert(CMqQueueConfiguration configuration)
    {
        configuration = configuration.Copy();
        if (_queues.TryGetValue(configuration.QueueName, out var queue))
        {
            // The queue keeps the name it was created with, and a dead-letter queue stays one.
            configuration.QueueName = queue.Configuration.QueueName;
            // OR-ed, so an update without IsDeadLetter cannot turn a dead-letter queue into an
            // ordinary one.
            configuration.IsDeadLetter |= queue.Configuration.IsDeadLetter;
            queue.Configuration = configuration;
        }
        else
        {
            // The folder is fixed here at creation; updates keep it, and CreateQueue has already
            // refused persistence changes.
            _queues[configuration.QueueName] = queue = new QueueState
            {
                Configuration = configuration,
                Folder = configuration.PersistenceScheme == CMqPersistenceScheme.Persistent ? QueueFolder(configuration.QueueName) : null
            };
        }
        SaveQueue(queue);
        // Waiting receivers re-check, since limits such as MaxOutstandingDeliveries may have
        // changed.
        Signal();
        return queue;
    }

    public void DeleteQueue(string queueName)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            if (DeadLetterQueueOf(queue) is { } deadLetter)
            {
                // The dead-letter queue goes first, while the main queue's configuration can still
                // name it.
                RemoveQueue(deadLetter);
            }
            RemoveQueue(queue);
        }
    }

    /// <summary>
    /// Leases ended here are not recorded as expired, so acknowledging them afterwards returns
    /// NotFound.
    /// </summary>
    private void RemoveQueue(QueueState queue)
    {
        _queues.Remove(queue.Configuration.QueueName);
        EndDeliveries(queue, o => true);
        if (queue.Folder != null && Directory.Exists(queue.Folder))
        {
            Directory.Delete(queue.Folder, recursive: true);
        }
    }

    /// <summary>
    /// The serial counter is not reset, so messages enqueued after a purge keep numbering from
    /// where it was.
    /// </summary>
    public void PurgeQueue(string queueName)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            EndDeliveries(queue, o => true);
            queue.Messages.Clear();
            if (queue.Folder != null)
            {
                foreach (var file in Directory.GetFiles(Path.Combine(queue.Folder, "messages")))
                {
                    File.Delete(file);
                }
            }
        }
    }

    /// <summary>
    /// Moves up to <paramref name="max"/> dead letters (all when null) back to their queue.
    /// </summary>
    public int RedriveDeadLetters(string queueName, int? max)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            var deadLetter = DeadLetterQueueOf(queue);
            if (deadLetter == null)
            {
                return 0;
            }
            // Held messages are skipped; a null max takes all. With max 3 and five unheld dead
            // letters, the three oldest move.
            var moving = deadLetter.Messages.Where(o => o.Holders.Count == 0).Take(max ?? int.MaxValue).ToList();
            foreach (var message in moving)
            {
                Remove(deadLetter, message);
                // Fresh clears attempts, holders and deferral, and Add gives a new serial number
                // and timestamp in the main queue.
                Add(queue, message.Fresh());
            }
            return moving.Count;
        }
    }

    #endregion

    #region Messages.

    private void Signal()
    {
        var changed = _changed;
        _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.TrySetResult();
    }

    /// <summary>
    /// Gives the message the queue's next serial number and the current time, and stores it.
    /// </summary>
    private void Add(QueueState queue, CMqEnqueuedMessageDescriptor message)
    {
        // Takes the current value and then increments; queue.json is saved before the message
        // file, so the stored counter is never behind a written message.
        message.SerialNumber = queue.NextSerialNumber++;
        // Overwritten even for redriven and dead-lettered messages, which restarts their age.
        message.Timestamp = DateTime.UtcNow;
        queue.Messages.Add(message);
        queue.Stats.ReceivedMessageCount++;
        if (queue.Folder != null)
        {
            SaveQueue(queue);
            WriteJson(MessageFile(queue, message.SerialNumber), message);
        }
        Signal();
    }

    private void Remove(QueueState queue, CMqEnqueuedMessageDescriptor message)
    {
        queue.Messages.Remove(message);
        EndDeliveries(queue, o => o.Message == message);
        if (queue.Folder != null)
        {
            File.Delete(MessageFile(queue, message.SerialNumber));
        }
    }

    public Guid Enqueue(string queueName, TimeSpan? defer, string messageType, string body, string contentType,
        Dictionary<string, string> headers, bool bodyIsBase64)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            // Held messages count too: with MaxDepth 100 and 100 messages, the next enqueue
            // throws.
            if (queue.Messages.Count >= queue.Configuration.MaxDepth)
            {
                throw new CMqQueueFullException(queue.Configuration.QueueName);
            }

            // A null defer makes DeferredUntil null through lifted addition, so the message is
            // deliverable at once.
            var message = new CMqEnqueuedMessageDescriptor
            {
                MessageId = Guid.NewGuid(),
                MessageType = messageType,
                Body = body,
                ContentType = contentType,
                Headers = headers,
                BodyIsBase64 = bodyIsBase64,
                DeferredUntil = DateTime.UtcNow + defer
            };
            Add(queue, message);
            return message.MessageId;
        }
    }

    /// <summary>
    /// The index of the first message whose serial number is above <paramref name="after"/>; serial
    /// numbers only grow along the list.
    /// </summary>
    private static int FirstAfter(QueueState queue, ulong? after)
    {
        // A null after sets high to 0, giving index 0 and so every message; for serials [3, 5, 9]
        // and after 5 the search returns 2.
        int low = 0, high = after == null ? 0 : queue.Messages.Count;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (queue.Messages[middle].SerialNumber <= after) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    public IReadOnlyList<CMqEnqueuedMessageDescriptor> GetMessagesAfter(string queueName, ulong? after, int count)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            return queue.Messages.Skip(FirstAfter(queue, after)).Take(count).Select(o => o.Copy()).ToList();
        }
    }

    public bool DeleteMessage(string queueName, ulong serialNumber)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            // Searching after serialNumber - 1 finds the first serial at or above it; 0 has no
            // predecessor and searches from the start, and since serials start at 1 it never
            // matches.
            int index = FirstAfter(queue, serialNumber == 0 ? null : serialNumber - 1);
            if (index >= queue.Messages.Count || queue.Messages[index].SerialNumber != serialNumber)
            {
                return false;
            }
            var message = queue.Messages[index];
            if (message.Holders.Count > 0)
            {
                throw new CMqMessageInDeliveryException(serialNumber);
            }
            Remove(queue, message);
            return true;
        }
    }

    #endregion

    #region Delivery.

    /// <summary>
    /// Both limits count deliveries to all of the queue's subscribers together.
    /// </summary>
    private static bool QueueCanDeliver(QueueState queue, DateTime now)
        => queue.Deliveries.Count < queue.Configuration.MaxOutstandingDeliveries
            && now - queue.LastDeliveryAt >= queue.Configuration.DeliveryThrottle;

    /// <summary>
    /// Whether the message may go to this subscriber now: not deferred, not already with it or done
    /// by it, and under FirstConsumer not out to anyone.
    /// </summary>
    private static bool CanDeliver(QueueState queue, CMqEnqueuedMessageDescriptor message, CMqSubscriberDescriptor subscriber, DateTime now)
        => !(message.DeferredUntil > now)
            && !message.DoneBy.Contains(subscriber)
            && !message.Holders.Contains(subscriber)
            && (queue.Configuration.ConsumptionScheme == CMqConsumptionScheme.AllConsumers || message.Holders.Count == 0);

    /// <summary>
    /// DeliveryAttempt counts per message over all subscribers, so under AllConsumers each
    /// subscriber's delivery raises it.
    /// </summary>
    private Delivery StartDelivery(QueueState queue, CMqEnqueuedMessageDescriptor message, CMqSubscriberDescriptor subscriber, string leaseId, DateTime now, TimeSpan lease)
    {
        var delivery = new Delivery { LeaseId = leaseId, Queue = queue, Message = message, Subscriber = subscriber, ExpiresAt = now + lease };
        message.DeliveryAttempt++;
        message.Holders.Add(subscriber);
        subscriber.InFlight++;
        subscriber.AttemptedDeliveryCount++;
        queue.LastDeliveryAt = now;
        queue.Deliveries.Add(delivery);
        if (leaseId != null)
        {
            _leases[leaseId] = delivery;
        }
        return delivery;
    }

    /// <summary>
    /// Ends a delivery; false when it had already ended.
    /// </summary>
    private bool EndDelivery(Delivery delivery)
    {
        // False when already ended, so an expiry and an acknowledgment racing for one delivery
        // cannot decrement the counters twice.
        if (!delivery.Queue.Deliveries.Remove(delivery))
        {
            return false;
        }
        delivery.Message.Holders.Remove(delivery.Subscriber);
        delivery.Subscriber.InFlight--;
        if (delivery.LeaseId != null)
        {
            _leases.Remove(delivery.LeaseId);
        }
        // Capacity was freed, so waiting receivers look again.
        Signal();
        return true;
    }

    private void EndDeliveries(QueueState queue, Func<Delivery, bool> predicate)
    {
        // Snapshot because EndDelivery removes from queue.Deliveries.
        foreach (var delivery in queue.Deliveries.Where(predicate).ToList())
        {
            EndDelivery(delivery);
        }
    }

    /// <summary>
    /// Applies a subscriber's verdict to a message whose delivery has ended.
    /// </summary>
    private void Settle(QueueState queue, CMqEnqueuedMessageDescriptor message, CMqSubscriberDescriptor subscriber, CMqConsumeResult result)
    {
        // Callers end the delivery first, so the subscriber is no longer among the message's
        // holders.
        switch (result.Disposition)
        {
            case CMqConsumptionDisposition.Consumed:
                subscriber.ConsumedDeliveryCount++;
                message.DoneBy.Add(subscriber);
                if (queue.Configuration.ConsumptionScheme == CMqConsumptionScheme.FirstConsumer)
                {
                    Remove(queue, message);
                }
                else
                {
                    CompleteIfDone(queue, message);
                }
                break;
            case CMqConsumptionDisposition.NotInterested:
                message.DoneBy.Add(subscriber);
                CompleteIfDone(queue, message);
                break;
            case CMqConsumptionDisposition.NotConsumed:
                // Unless attempts ran out the message stays and is deliverable again, to the same
                // subscriber too, since DoneBy is unchanged.
                Retry(queue, message);
                break;
            case CMqConsumptionDisposition.Defer:
                subscriber.DeferredDeliveryCount++;
                queue.Stats.DeferredDeliveryCount++;
                message.DeferredUntil = DateTime.UtcNow + result.DeferDuration;
                if (queue.Folder != null)
                {
                    // Rewrites the message file so the new deferral survives a restart.
                    WriteJson(MessageFile(queue, message.SerialNumber), message);
                }
                // A deferral still counts against MaxDeliveryAttempts.
                Retry(queue, message);
                break;
            case CMqConsumptionDisposition.DeadLetter:
                queue.Stats.ExplicitDeadLetterCount++;
                DeadLetter(queue, message);
                break;
            case CMqConsumptionDisposition.Drop:
                queue.Stats.ExplicitDropCount++;
                Remove(queue, message);
                break;
        }
    }

    /// <summary>
    /// Removes a message once every current consumer has consumed it or is not interested.
    /// </summary>
    private void CompleteIfDone(QueueState queue, CMqEnqueuedMessageDescriptor message)
    {
        // For a lease consumer Webhook is null, the test yields null rather than false, and it is
        // counted; only disabled webhooks are ignored. With lease consumer A and a disabled
        // webhook B, DoneBy {A} completes the message.
        if (message.DoneBy.Count > 0 && message.Holders.Count == 0
            && queue.Subscribers.Where(o => o.Webhook?.Settings.Enabled != false).All(message.DoneBy.Contains))
        {
            Remove(queue, message);
        }
    }

    /// <summary>
    /// A message that was not consumed is deliverable again, unless its attempts ran out.
    /// </summary>
    private void Retry(QueueState queue, CMqEnqueuedMessageDescriptor message)
    {
        int most = queue.Configuration.MaxDeliveryAttempts;
        // Zero or less means unlimited; a message still held by another subscriber stays. With
        // MaxDeliveryAttempts 3, the third failed attempt gives 3 >= 3 and dead-letters it.
        if (most > 0 && message.DeliveryAttempt >= most && message.Holders.Count == 0)
        {
            DeadLetter(queue, message);
        }
    }

    /// <summary>
    /// Moves a message to the queue's dead-letter queue, or drops it when there is none.
    /// </summary>
    private void DeadLetter(QueueState queue, CMqEnqueuedMessageDescriptor message)
    {
        // Remove also ends every other delivery of the message.
        Remove(queue, message);
        if (DeadLetterQueueOf(queue) is { } deadLetter)
        {
            Add(deadLetter, message.Fresh());
        }
    }

    /// <summary>
    /// Records the id as expired and counts a failed delivery for the subscriber and the queue.
    /// </summary>
    private void ExpireLease(Delivery delivery)
    {
        EndDelivery(delivery);
        _expiredLeases[delivery.LeaseId] = DateTime.UtcNow;
        delivery.Subscriber.FailedDeliveryCount++;
        delivery.Queue.Stats.FailedDeliveryCount++;
        Retry(delivery.Queue, delivery.Message);
    }

    /// <summary>
    /// Registers the lease consumer and leases it up to <paramref name="max"/> deliverable messages,
    /// waiting up to <paramref name="wait"/> for one when there is none; empty on timeout.
    /// </summary>
    public async Task<List<CMqLeasedMessage>> ReceiveAsync(string queueName, string consumerName, int max, TimeSpan wait,
        TimeSpan lease, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + wait;
        while (true)
        {
            Task changed;
            TimeSpan remaining;
            lock (_lock)
            {
                var queue = Find(queueName);
                // The name is registered on first receive and stays until RemoveLeaseConsumer or
                // Unsubscribe; from then on it counts in CompleteIfDone.
                if (!queue.LeaseConsumers.TryGetValue(consumerName, out var subscriber))
                {
                    queue.LeaseConsumers[consumerName] = subscriber = new CMqSubscriberDescriptor { ConsumerName = consumerName };
                }

                var now = DateTime.UtcNow;
                var leased = new List<CMqLeasedMessage>();
                // Oldest first; StartDelivery updates LastDeliveryAt, so with a nonzero
                // DeliveryThrottle the next check fails and at most one message is leased per
                // pass.
                foreach (var message in queue.Messages)
                {
                    if (leased.Count >= max || !QueueCanDeliver(queue, now))
                    {
                        break;
                    }
                    if (CanDeliver(queue, message, subscriber, now))
                    {
                        var delivery = StartDelivery(queue, message, subscriber, Guid.NewGuid().ToString("N"), now, lease);
                        queue.Stats.DeliveredMessageCount++;
                        leased.Add(new CMqLeasedMessage { LeaseId = delivery.LeaseId, LeaseExpiresAt = delivery.ExpiresAt, Message = message.Copy() });
                    }
                }

                remaining = deadline - now;
                // Returns as soon as anything is leased or the deadline has passed; a zero wait
                // makes a single pass.
                if (leased.Count > 0 || remaining <= TimeSpan.Zero)
                {
                    return leased;
                }
                // Captured under the lock, so a Signal after the lock is released still completes
                // this task.
                changed = _changed.Task;
            }

            // Woken by any change; the short bound also catches deferrals and throttles running out.
            await Task.WhenAny(changed, Task.Delay(remaining < TICK ? remaining : TICK * 2, cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// SuccessfulDeliveryCount counts every acknowledged lease, whatever the disposition.
    /// </summary>
    public CMqLeaseStatus AcknowledgeLease(string leaseId, CMqConsumeResult result)
    {
        lock (_lock)
        {
            if (!TryGetLiveLease(leaseId, out var delivery, out var status))
            {
                return status;
            }
            // Ended before settling, because CompleteIfDone and Retry act only when the message
            // has no holders.
            EndDelivery(delivery);
            delivery.Subscriber.SuccessfulDeliveryCount++;
            Settle(delivery.Queue, delivery.Message, delivery.Subscriber, result);
            return CMqLeaseStatus.Success;
        }
    }

    public CMqLeaseStatus ExtendLease(string leaseId, TimeSpan duration, out DateTime expiresUtc)
    {
        lock (_lock)
        {
            expiresUtc = default;
            if (!TryGetLiveLease(leaseId, out var delivery, out var status))
            {
                return status;
            }
            // Sets the expiry to now plus duration rather than adding to the old one: 30 seconds
            // means 30 seconds from this call.
            delivery.ExpiresAt = expiresUtc = DateTime.UtcNow + duration;
            return CMqLeaseStatus.Success;
        }
    }

    /// <summary>
    /// A lease past its time but not yet swept by Tick is expired here, so the answer does not
    /// depend on tick timing.
    /// </summary>
    private bool TryGetLiveLease(string leaseId, out Delivery delivery, out CMqLeaseStatus status)
    {
        status = CMqLeaseStatus.Success;
        if (!_leases.TryGetValue(leaseId, out delivery))
        {
            status = _expiredLeases.ContainsKey(leaseId) ? CMqLeaseStatus.Expired : CMqLeaseStatus.NotFound;
        }
        else if (delivery.ExpiresAt <= DateTime.UtcNow)
        {
            ExpireLease(delivery);
            status = CMqLeaseStatus.Expired;
        }
        return status == CMqLeaseStatus.Success;
    }

    #endregion

    #region Consumers.

    public List<CMqSubscriberDescriptor> GetSubscribers(string queueName)
    {
        lock (_lock)
        {
            return Find(queueName).Subscribers.Select(o => o.Copy()).ToList();
        }
    }

    /// <summary>
    /// Does nothing for an unknown name; nothing is saved, since lease consumers are not persisted.
    /// </summary>
    public void RemoveLeaseConsumer(string queueName, string consumerName)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            if (queue.LeaseConsumers.Remove(consumerName, out var subscriber))
            {
                RemoveSubscriber(queue, subscriber);
            }
        }
    }

    /// <summary>
    /// Searches both maps by SubscriberId; SaveQueue writes a removed webhook out of queue.json.
    /// </summary>
    public void Unsubscribe(Guid subscriberId, string queueName)
    {
        lock (_lock)
        {
            var queue = Find(queueName);
            foreach (var subscribers in new[] { queue.LeaseConsumers, queue.Webhooks })
            {
                foreach (var subscriber in subscribers.Values.Where(o => o.SubscriberId == subscriberId).ToList())
                {
                    subscribers.Remove(subscriber.ConsumerName);
                    RemoveSubscriber(queue, subscriber);
                    SaveQueue(queue);
                }
            }
        }
    }

    /// <summary>
    /// Releases a removed subscriber's deliveries; messages only it was missing are then complete.
    /// </summary>
    private void RemoveSubscriber(QueueState queue, CMqSubscriberDescriptor subscriber)
    {
        // Once the subscriber is gone it no longer counts in CompleteIfDone, so messages only it
        // was missing are removed.
        EndDeliveries(queue, o => o.Subscriber == subscriber);
        foreach (var message in queue.Messages.ToList())
        {
            CompleteIfDone(queue, message);
        }
    }

    #endregion
}
