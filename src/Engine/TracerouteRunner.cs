/*
 * Runs a traceroute to one host through TracerouteService with maxHops 30 and timeoutMs 2000, and
 * writes a step header, one aligned line per hop and a closing summary to the log callback.
 * Progress goes to 95 at the start and to 99 at the end, whether or not the target was reached.
 */
using VelnoNix.Engine;

namespace VelnoNix.Engine
{
    public class TracerouteRunner
    {
        public async Task<VelnoNix.Diagnostics.TracerouteResult> RunAsync(
            string host,
            Action<string>? logCallback = null,
            Action<int, string>? progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            logCallback?.Invoke("");
            logCallback?.Invoke("STEP 4/4 - Traceroute");
            logCallback?.Invoke("Target: " + host);

            progressCallback?.Invoke(
                95,
                "Starting traceroute to " + host + "...");

            var tracerouteService = new VelnoNix.Diagnostics.TracerouteService();

            var result = await tracerouteService.RunAsync(
                host,
                maxHops: 30,
                timeoutMs: 2000,
                hopCallback: hop =>
                {
                    // A hop that does not succeed shows "*" in place of a round-trip time.
                    string rtt = hop.Success
                        ? hop.RoundtripTimeMs + " ms"
                        : "*";

                    // The hop number is right-aligned in 2 characters, and the address and time
                    // are left-aligned in 18 and 8 characters, so the lines form columns.
                    logCallback?.Invoke(
                        $"HOP {hop.HopNumber,2}  " +
                        $"{hop.Address,-18}  " +
                        $"{rtt,-8}  " +
                        $"{hop.Status}");
                },
                cancellationToken);

            // The hop count is reported only on success; otherwise the service's Error text is
            // logged.
            if (result.Success)
            {
                logCallback?.Invoke(
                    $"Traceroute completed in {result.TotalHops} hops.");

                progressCallback?.Invoke(
                    99,
                    $"Traceroute completed: {result.TotalHops} hops");
            }
            else
            {
                logCallback?.Invoke(
                    "Traceroute incomplete: " + result.Error);

                progressCallback?.Invoke(
                    99,
                    "Traceroute completed without reaching target");
            }

            logCallback?.Invoke("");

            return result;
        }
    }
}
