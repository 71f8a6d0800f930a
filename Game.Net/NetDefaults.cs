/*
 * Shared network limits and defaults, read as compile-time constants: port, silence timeout,
 * command rate, queue cap and packet size caps.
 */
namespace Game.Net;

public static class NetDefaults
{
    public const int Port = 40500;
    /// <summary>How long a client may go silent before its slot is freed.</summary>
    public const int TimeoutMs = 5000;
    public const int MaxBadPackets = 16;
    /// <summary>Sustained per-client command rate, per second.</summary>
    public const double CommandsPerSecond = 20;
    /// <summary>How many inputs a client may emit back-to-back before the sustained rate applies.</summary>
    public const int CommandBurst = 40;
    /// <summary>Cap on the packets queued awaiting acknowledgement.</summary>
    public const int MaxReliableQueue = 2048;
    /// <summary>
    /// 4,096 bytes, against 1,048,576 for server packets, which makes server packets 256 times
    /// larger.
    /// </summary>
    public const int MaxClientPacketBytes = 4 * 1024;
    public const int MaxServerPacketBytes = 1 * 1024 * 1024;
}
