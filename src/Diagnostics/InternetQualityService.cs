/*
 * Pings a list of public targets one after another in the given order, sharing one PingService,
 * and turns each ping summary into an InternetTargetResult. Progress is reported before and after
 * each target as a share of the targets done, and the ping service's log messages are passed
 * through to the caller's log callback.
 */
namespace VelnoNix.Diagnostics;

/// <summary>
/// Evaluates repeated Ping measurements for representative public internet targets.
/// Commercial-server latency and packet loss are measured by the main monitoring loop instead of this step.
/// </summary>
public class InternetQualityService
{
    public async Task<List<InternetTargetResult>> RunAsync(
        IReadOnlyList<(string Name, string Host)> targets,
        Action<string>? logCallback = null,
        Action<int, string>? progressCallback = null)
    {
        var results = new List<InternetTargetResult>();

        var pingService = new PingService();

        int totalTargets = targets.Count;

        for (int i = 0; i < totalTargets; i++)
        {
            var target = targets[i];

            // The cast truncates: with 3 targets, i = 1 reports 33 before the test and 66 after
            // it.
            int progressBeforeTest = (int)((double)i / totalTargets * 100);

            progressCallback?.Invoke(
                progressBeforeTest,
                $"Testing {target.Name} ({target.Host})...");

            logCallback?.Invoke("");
            logCallback?.Invoke("Testing " + target.Name + " - " + target.Host);

            var targetResult = await TestTarget(
                target.Name,
                target.Host,
                pingService,
                message => logCallback?.Invoke(message));

            results.Add(targetResult);

            int progressAfterTest = (int)((double)(i + 1) / totalTargets * 100);

            progressCallback?.Invoke(
                progressAfterTest,
                "Completed " + target.Name);
        }

        return results;
    }

    private async Task<InternetTargetResult> TestTarget(
    string name,
    string host,
    PingService pingService,
    Action<string>? logCallback = null)
    {
        // Success, AveragePing, PacketLoss and Jitter are copied from the ping summary; StatusText
        // is derived from Success and Recommendation stays empty.
        var pingResult = await pingService.RunAsync(
            host,
            10,
            message => logCallback?.Invoke(message));

        var result = new InternetTargetResult
        {
            Name = name,
            Host = host,
            Success = pingResult.Success,
            AveragePing = pingResult.AveragePing,
            PacketLoss = pingResult.PacketLoss,
            Jitter = pingResult.Jitter,
            StatusText = pingResult.Success ? "OK" : "FAILED"
        };

        return result;
    }
}
