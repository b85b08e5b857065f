/*
 * Holds the summary of one ping test against a target: latency figures, jitter, packet counts and
 * loss, plus the round-trip time of each successful reply.
 */
using System.Net.NetworkInformation;

namespace VelnoNix.Diagnostics
{
    public class PingResult
    {
        public string Target { get; set; } = "";
        public bool Success { get; set; }

        public double AveragePing { get; set; }
        public double MinimumPing { get; set; }
        public double MaximumPing { get; set; }
        public double Jitter { get; set; }
        public double PacketLoss { get; set; }

        public int SentPackets { get; set; }
        public int ReceivedPackets { get; set; }
        public int LostPackets { get; set; }

        public List<long> SuccessfulPings { get; set; } = new();
    }
}
