/*
 * Exceptions the engine throws, all derived from CMqException so callers can catch them together;
 * each builds its message from a queue name or serial number.
 */
namespace NTDLS.CatMQ.Server;

public class CMqException(string message) : Exception(message);

public class CMqQueueNotFoundException(string queueName) : CMqException($"Queue not found: [{queueName}].");

public class CMqQueuePersistenceChangeException(string queueName)
    : CMqException($"The persistence scheme of queue [{queueName}] cannot be changed.");

public class CMqQueueFullException(string queueName) : CMqException($"Queue is full: [{queueName}].");

public class CMqMessageInDeliveryException(ulong serialNumber)
    : CMqException($"Message [{serialNumber}] is out for delivery and cannot be deleted.");
