/*
 * Four string constants naming the states an outbox message can hold.
 */
namespace Dramedor.Connector.Models;

public static class OutboxStatus
{
    public const string Pending = "Pending";
    public const string Processing = "Processing";
    public const string Sent = "Sent";
    public const string Failed = "Failed";
}
