/*
 * Drives a diagnostics window. It loads test profiles from configuration, lets the user pick one
 * and optionally enable an SQL endpoint check, runs a DiagnosticsEngine, and shows its progress in
 * a log list, live metric texts and a column of colored status rows. StartButton_Click validates
 * input, builds a per-run copy of the profile, and passes the engine callbacks that push each
 * update onto the UI thread through the Dispatcher. Each status row is an Ellipse plus TextBlock
 * pair whose TestStatus is kept in the TextBlock's Tag. SetStatus writes that state and GetStatus
 * reads it back, and the log, progress and finalization handlers all build on it. A non-null
 * _cancellationTokenSource means a run is in progress. StopButton_Click only cancels it; the
 * awaiting StartButton_Click settles statuses, writes the HTML report and clears the token source.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelnoNix.Diagnostics;
using VelnoNix.Engine;
using VelnoNix.Reports;
using Ellipse = System.Windows.Shapes.Ellipse;
namespace VelnoNix;

public partial class MainWindow : Window
{
    /// <summary>
    /// State of one status row. SetStatus maps each value to a color and a default label, and
    /// stores it in the row's TextBlock.Tag so GetStatus can recover it. Skipped marks a check the
    /// current run profile does not perform.
    /// </summary>
    private enum TestStatus
    {
        Pending,
        Running,
        Completed,
        Warning,
        Failed,
        Skipped
    }

    /// <summary>
    /// Loaded once in the constructor. StartButton_Click writes validated SQL host and port back
    /// into its Sql section, so later runs in the same session start from those values.
    /// </summary>
    private readonly Configuration _config;
    /// <summary>
    /// Profile chosen in the combo box. It may be null when the configuration has no profiles. The
    /// log and progress handlers also read it during a run to decide whether the traceroute,
    /// internet and SQL rows apply.
    /// </summary>
    private TestProfile? _selectedProfile;
    /// <summary>
    /// Per-run copy built by CreateRunProfile, with RunSqlPortTest already combined with the
    /// checkbox. It is set when a run starts and cleared in the run's finally block.
    /// </summary>
    private TestProfile? _activeRunProfile;

    /// <summary>
    /// Non-null only while a run is in progress. The selection handlers, UpdateSqlControls and
    /// StopButton_Click all use a null check on it as the "idle" test.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    /// <summary>
    /// Result of the most recent run, reset to null at each start. It stays null if the engine
    /// throws.
    /// </summary>
    private DiagnosticsRunResult? _lastRunResult;
    /// <summary>
    /// Snapshot from the last RefreshSystemInfoPanel call. ResetStatusPanel shows the system-info
    /// row as Failed when this is null.
    /// </summary>
    private SystemInfoResult? _displayedSystemInfo;
    /// <summary>
    /// Path returned by the report service. OpenReportButton_Click checks that it is set and that
    /// the file still exists before opening it.
    /// </summary>
    private string? _lastReportPath;
    /// <summary>
    /// Sticky flag for the current run. It becomes true once any internet result fails or reports
    /// packet loss, and is read when the monitoring phase completes.
    /// </summary>
    private bool _internetWarningDetected;

    public MainWindow()
    {
        InitializeComponent();

        // Configuration must be loaded first, because LoadProfiles and the SQL text boxes both
        // read from it.
        _config = ConfigService.Load();

        // Setting SelectedItem here can raise ProfileComboBox_SelectionChanged, which fills
        // _selectedProfile before the null check below.
        LoadProfiles();

        // The SQL boxes are prefilled from configuration so a run with SQL disabled still logs,
        // and can later reuse, the configured endpoint.
        SqlHostTextBox.Text = _config.Sql.Server;
        SqlPortTextBox.Text = _config.Sql.Port.ToString();

        UpdateSqlControls();
        // System info is collected before the status panel is reset. ResetStatusPanel derives the
        // system-info row from _displayedSystemInfo, so a reset done earlier during LoadProfiles
        // would show it as Failed.
        RefreshSystemInfoPanel();
        if (_selectedProfile is not null)
        {
            ResetStatusPanel(CreateRunProfile(_selectedProfile, RunSqlCheckBox.IsChecked == true));
        }

    }

    private void LoadProfiles()
    {
        // Bound directly to the configured profile list. Selected items are the same TestProfile
        // objects, which is why CreateRunProfile copies rather than modifies them.
        ProfileComboBox.ItemsSource = _config.Profiles;

        // Prefers a profile named "Quick", case-insensitive. Otherwise it takes the first profile,
        // and an empty list leaves the selection null.
        TestProfile? defaultProfile = _config.Profiles.FirstOrDefault(profile =>
            profile.Name.Equals("Quick", StringComparison.OrdinalIgnoreCase))
            ?? _config.Profiles.FirstOrDefault();

        ProfileComboBox.SelectedItem = defaultProfile;
    }

    private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The combo box can report no selection, for example with an empty profile list. The null
        // branch blanks the description and profile label instead of throwing.
        _selectedProfile = ProfileComboBox.SelectedItem as TestProfile;

        if (_selectedProfile is null)
        {
            ProfileDescriptionText.Text = "";
            SelectedProfileText.Text = "Profile: --";
            return;
        }

        // Appends the profile's total duration as formatted by FormatDuration, e.g. 3725 seconds
        // becomes "1 h 2 min".
        ProfileDescriptionText.Text =
            $"{_selectedProfile.Description} " +
            $"Trajanje: {FormatDuration(_selectedProfile.TotalDurationSeconds)}.";

        SelectedProfileText.Text =
            "Profile: " + _selectedProfile.Name;

        // The panel is only reset while idle. During a run the combo box is disabled, and
        // resetting would wipe live statuses.
        if (_cancellationTokenSource is null)
        {
            ResetStatusPanel(CreateRunProfile(_selectedProfile, RunSqlCheckBox.IsChecked == true));
        }
    }

    private void RunSqlCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateSqlControls();

        // Toggling SQL changes whether the SQL row reads Pending or Skipped, so the preview is
        // rebuilt while no run is active.
        if (_cancellationTokenSource is null && _selectedProfile is not null)
        {
            ResetStatusPanel(CreateRunProfile(_selectedProfile, RunSqlCheckBox.IsChecked == true));
        }
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-reads the selection rather than trusting the cached field, so the run uses exactly
        // what the combo box shows at click time.
        _selectedProfile = ProfileComboBox.SelectedItem as TestProfile;

        if (_selectedProfile is null)
        {
            MessageBox.Show(
                "Odaberite testni profil.",
                "DorbeTo Toolkit",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // SQL runs only if the user ticked the box and the profile allows it. If either is false,
        // the configured server and port are kept only for the log line.
        bool runSql = RunSqlCheckBox.IsChecked == true
            && _selectedProfile.RunSqlPortTest;

        string sqlServer = _config.Sql.Server;
        int sqlPort = _config.Sql.Port;

        if (runSql)
        {
            // Host and port are validated only when SQL will actually run. Each failure shows a
            // warning, focuses the offending box and aborts before any run state changes.
            sqlServer = SqlHostTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(sqlServer))
            {
                MessageBox.Show(
                    "Up\u0161ite adresu ili IP SQL servera.",
                    "DorbeTo Toolkit",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                SqlHostTextBox.Focus();
                return;
            }

            // Rejects non-numeric text and anything outside the TCP port range. For example, "0",
            // "70000" and "abc" all fail, while "1433" passes. TryParse overwrites sqlPort, but
            // every failure path returns, so the config default is never replaced by a bad value.
            if (!int.TryParse(SqlPortTextBox.Text.Trim(), out sqlPort)
                || sqlPort is < 1 or > 65535)
            {
                MessageBox.Show(
                    "SQL port mora biti broj između 1 i 65535.",
                    "DorbeTo Toolkit",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                SqlPortTextBox.Focus();
                return;
            }

            // Validated values are written back into the in-memory configuration, which is the
            // object passed to the DiagnosticsEngine below.
            _config.Sql.Server = sqlServer;
            _config.Sql.Port   = sqlPort;
        }

        // All per-run state is cleared before the run starts. The previous report button is
        // disabled, so a stale report cannot be opened as if it belonged to this run.
        _activeRunProfile = CreateRunProfile(_selectedProfile, runSql);
        _lastRunResult = null;
        _lastReportPath = null;
        _internetWarningDetected = false;
        OpenReportButton.IsEnabled = false;

        // Disposes any leftover source before replacing it. The token is captured locally so the
        // callbacks check this run's token, even after the field is nulled in finally.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();
        var runToken = _cancellationTokenSource.Token;

        // The order matters. System info is refreshed first so ResetStatusPanel can read it.
        // StartMonitoringStatuses then switches the monitored rows to Running before the run state
        // disables the inputs.
        RefreshSystemInfoPanel();
        ResetStatusPanel(_activeRunProfile);
        StartMonitoringStatuses(_activeRunProfile);
        SetRunningState(true);

        ProgressBar.Value = 0;
        ProgressText.Text = "0% - Starting " + _activeRunProfile.Name + " profile...";
        LogList.Items.Clear();

        PingText.Text = "Ping: --";
        PacketLossText.Text = "Packet loss: --";
        JitterText.Text = "Jitter: --";
        DownloadText.Text = "Download: --";
        UploadText.Text = "Upload: --";

        try
        {
            AddLog("DorbeTo Toolkit started.");
            AddLog("Profile: " + _activeRunProfile.Name);
            AddLog(runSql
                ? $"SQL test: enabled - {sqlServer}:{sqlPort}"
                : "SQL test: disabled");
            AddLog("");

            // The engine is given one callback per kind of update, followed by the token. Each
            // callback first drops updates once cancellation was requested, so late reports cannot
            // overwrite the Stopped markings. It then uses Dispatcher.Invoke, which blocks the
            // calling thread until the UI has applied the change.
            _lastRunResult = await new DiagnosticsEngine(_config).RunAsync(
                _activeRunProfile,

                message =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        AddLog(message);
                        // Log text doubles as a phase signal. ProcessEngineLogForStatus moves the
                        // upload, download, DNS and traceroute rows based on substrings in these
                        // messages.
                        ProcessEngineLogForStatus(message);
                    });
                },

                (progress, text) =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = progress;
                        ProgressText.Text = $"{progress}% - {text}";
                        ProcessProgressForStatus(progress, text);
                    });
                },

                result =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // Compound OR keeps the flag true once set. One failed or lossy result
                        // marks the internet row as Warning when monitoring completes, even if
                        // later results are clean.
                        _internetWarningDetected |=
                            !result.Success || result.PacketLoss > 0;

                        // Only the result with this exact name (case-insensitive) drives the ping,
                        // loss and jitter texts. Other results only feed the warning flag.
                        if (result.Name.Equals(
                                "ZalteTra",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            PingText.Text =
                                $"Ping: {result.AveragePing:F1} ms";

                            PacketLossText.Text =
                                $"Packet loss: {result.PacketLoss:F0}%";

                            JitterText.Text =
                                $"Jitter: {result.Jitter:F1} ms";
                        }
                    });
                },

                sample =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // Shows each individual ping sample. A timeout downgrades the row to
                        // Warning, and a later successful sample does not restore it; only the
                        // monitoring result callback sets its final state.
                        PingText.Text = sample.Success
                            ? $"Ping: {sample.RoundtripTimeMs} ms"
                            : "Ping: timeout";

                        if (!sample.Success)
                        {
                            SetStatus(
                                PingStatusIndicator,
                                PingStatusText,
                                TestStatus.Warning);
                        }
                    });
                },

                result =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        PingText.Text =
                            $"Ping: {result.AveragePingMs:F1} ms";

                        PacketLossText.Text =
                            $"Packet loss: {result.PacketLossPercent:F2}%";

                        JitterText.Text =
                            $"Jitter: {result.JitterMs:F1} ms";

                        // Final ping monitoring result. Any failed check means Warning, so a run
                        // with 1 failed check out of 600 still shows Warning rather than
                        // Completed.
                        SetStatus(
                            PingStatusIndicator,
                            PingStatusText,
                            result.FailedChecks > 0
                                ? TestStatus.Warning
                                : TestStatus.Completed);
                    });
                },

                result =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // A failed single SQL check is logged with its error and downgrades the
                        // row to Warning. A success is only logged, leaving the row as it was.
                        if (result.Success)
                        {
                            AddLog(
                                $"SQL endpoint reachable - " +
                                $"TCP {result.TcpConnectTimeMs} ms.");
                        }
                        else
                        {
                            AddLog(
                                "SQL endpoint unavailable - " +
                                result.Error);

                            SetStatus(
                                SqlStatusIndicator,
                                SqlStatusText,
                                TestStatus.Warning);
                        }
                    });
                },

                result =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        AddLog(
                            $"SQL availability: " +
                            $"{result.AvailabilityPercent:F2}%");

                        // Three-way outcome. No failed checks gives Completed, no successful
                        // checks gives Failed, and a mix gives Warning. For example, 58 successful
                        // and 2 failed checks give Warning.
                        TestStatus sqlStatus =
                            result.FailedChecks == 0
                                ? TestStatus.Completed
                                : result.SuccessfulChecks == 0
                                    ? TestStatus.Failed
                                    : TestStatus.Warning;

                        SetStatus(
                            SqlStatusIndicator,
                            SqlStatusText,
                            sqlStatus);
                    });
                },

                incident =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        AddIncidentLog(incident);
                    });
                },

                sample =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // Each live sample forces the row to Running and shows that sample's
                        // throughput. The final result callback below later replaces both.
                        SetStatus(
                            UploadStatusIndicator,
                            UploadStatusText,
                            TestStatus.Running);

                        UploadText.Text =
                            $"Upload: {sample.Mbps:F1} Mbps";
                    });
                },

                sample =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        SetStatus(
                            DownloadStatusIndicator,
                            DownloadStatusText,
                            TestStatus.Running);

                        DownloadText.Text =
                            $"Download: {sample.Mbps:F1} Mbps";
                    });
                },

                result =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // The final upload result sets the displayed average and a Completed or
                        // Failed state. Here a failure is Failed, not Warning.
                        UploadText.Text = result.Success
                            ? $"Upload: {result.AverageMbps:F1} Mbps"
                            : "Upload: failed";

                        SetStatus(
                            UploadStatusIndicator,
                            UploadStatusText,
                            result.Success
                                ? TestStatus.Completed
                                : TestStatus.Failed);
                    });
                },

                result =>
                {
                    if (runToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        DownloadText.Text = result.Success
                            ? $"Download: {result.AverageMbps:F1} Mbps"
                            : "Download: failed";

                        SetStatus(
                            DownloadStatusIndicator,
                            DownloadStatusText,
                            result.Success
                                ? TestStatus.Completed
                                : TestStatus.Failed);
                    });
                },

                runToken);

            // The engine can return normally after cancellation with WasCancelled set. That path
            // still produces a partial report, unlike the OperationCanceledException path below.
            if (_lastRunResult.WasCancelled)
            {
                AddLog("");
                AddLog("Diagnostics stopped by user.");
                ProgressText.Text = "Stopped - partial report created";
                // Rows still Running or Pending become "Stopped". Rows that already finished keep
                // their result. The report row is marked "Not created" here, but GenerateReport
                // then overwrites it.
                MarkRunningStatusesAsStopped();
            }
            else
            {
                // Finalization recomputes every applicable row from the returned result, replacing
                // whatever the streaming callbacks and text matching had set.
                FinalizeEngineStatuses(_lastRunResult, _activeRunProfile);
            }

            // Runs for both completed and cancelled runs, but never when an exception escaped the
            // engine.
            GenerateReport(_lastRunResult);
        }
        catch (OperationCanceledException)
        {
            AddLog("");
            AddLog("Diagnostics stopped by user.");
            ProgressText.Text = "Stopped by user";
            MarkRunningStatusesAsStopped();
        }
        catch (Exception ex)
        {
            AddLog("");
            AddLog("Unexpected error: " + ex.Message);
            ProgressText.Text = "Diagnostics failed";
            MarkRunningStatusesAsFailed();
        }
        finally
        {
            // Always runs. It re-enables the inputs and clears the token source, which returns the
            // window to its idle state for the null checks elsewhere.
            SetRunningState(false);
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            _activeRunProfile = null;
        }
    }

    /// <summary>
    /// Collects system info synchronously on the UI thread. Any exception is swallowed, and all
    /// four fields fall back to "--" with the row marked Failed.
    /// </summary>
    private void RefreshSystemInfoPanel()
    {
        SetStatus(
            SystemInfoStatusIndicator,
            SystemInfoStatusText,
            TestStatus.Running);

        try
        {
            var systemInfoService = new SystemInfoService();
            _displayedSystemInfo = systemInfoService.Collect();

            ComputerNameText.Text =
                string.IsNullOrWhiteSpace(
                    _displayedSystemInfo.ComputerName)
                    ? "--"
                    : _displayedSystemInfo.ComputerName;

            UserNameText.Text =
                string.IsNullOrWhiteSpace(
                    _displayedSystemInfo.FullUserName)
                    ? "--"
                    : _displayedSystemInfo.FullUserName;

            NetworkAdapterInfo? adapter =
                _displayedSystemInfo.PrimaryNetworkAdapter;

            AdapterNameText.Text =
                adapter is null
                    ? "--"
                    : $"{adapter.Name} " +
                    $"({adapter.InterfaceType})";

            // The null-conditional makes the comparison false when there is no adapter, so both a
            // missing adapter and an empty address list show "--". Several IPv4 addresses are
            // joined with commas.
            LocalIpText.Text = adapter?.IPv4Addresses.Count > 0
                ? string.Join(", ", adapter.IPv4Addresses)
                : "--";

            SetStatus(
                SystemInfoStatusIndicator,
                SystemInfoStatusText,
                TestStatus.Completed);
        }
        catch
        {
            _displayedSystemInfo = null;

            ComputerNameText.Text = "--";
            UserNameText.Text = "--";
            AdapterNameText.Text = "--";
            LocalIpText.Text = "--";

            SetStatus(
                SystemInfoStatusIndicator,
                SystemInfoStatusText,
                TestStatus.Failed);
        }
    }
    /// <summary>
    /// Builds the idle preview for a profile. Checks the profile performs are set to Pending, and
    /// those it excludes are set to Skipped. Ping, DNS and Report are always Pending because the
    /// profile has no flag for them.
    /// </summary>
    private void ResetStatusPanel(TestProfile profile)
    {
        SetStatus(
            SystemInfoStatusIndicator,
            SystemInfoStatusText,
            _displayedSystemInfo is null
                ? TestStatus.Failed
                : TestStatus.Completed);

        SetStatus(
            InternetStatusIndicator,
            InternetStatusText,
            profile.RunInternetQuality
                ? TestStatus.Pending
                : TestStatus.Skipped);

        SetStatus(
            PingStatusIndicator,
            PingStatusText,
            TestStatus.Pending);

        SetStatus(
            SqlStatusIndicator,
            SqlStatusText,
            profile.RunSqlPortTest
                ? TestStatus.Pending
                : TestStatus.Skipped);

        SetStatus(
            UploadStatusIndicator,
            UploadStatusText,
            profile.RunIperf
                ? TestStatus.Pending
                : TestStatus.Skipped);

        SetStatus(
            DownloadStatusIndicator,
            DownloadStatusText,
            profile.RunIperf
                ? TestStatus.Pending
                : TestStatus.Skipped);

        SetStatus(
            DnsStatusIndicator,
            DnsStatusText,
            TestStatus.Pending);

        SetStatus(
            TracerouteStatusIndicator,
            TracerouteStatusText,
            profile.RunTraceroute
                ? TestStatus.Pending
                : TestStatus.Skipped);

        SetStatus(
            ReportStatusIndicator,
            ReportStatusText,
            TestStatus.Pending);
    }

    /// <summary>
    /// Only the monitoring rows start as Running. Upload, download, DNS and traceroute stay Pending
    /// until log or progress text moves them.
    /// </summary>
    private void StartMonitoringStatuses(TestProfile profile)
    {
        if (profile.RunInternetQuality)
        {
            SetStatus(
                InternetStatusIndicator,
                InternetStatusText,
                TestStatus.Running);
        }

        SetStatus(
            PingStatusIndicator,
            PingStatusText,
            TestStatus.Running);

        if (profile.RunSqlPortTest)
        {
            SetStatus(
                SqlStatusIndicator,
                SqlStatusText,
                TestStatus.Running);
        }
    }

    /// <summary>
    /// Maps engine log text to row states by case-insensitive substring. The checks run in order
    /// and each matching branch returns, except the traceroute branch, so a message containing
    /// several keywords only triggers the first match.
    /// </summary>
    private void ProcessEngineLogForStatus(string message)
    {
        if (message.Contains("STEP 2/3", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus(
                UploadStatusIndicator,
                UploadStatusText,
                TestStatus.Running);

            return;
        }

        if (message.Contains("STEP 3/3", StringComparison.OrdinalIgnoreCase))
        {
            // Reaching step 3 closes upload as Completed only if it was still Running. An upload
            // already marked Failed or Warning keeps that state.
            if (GetStatus(UploadStatusText) == TestStatus.Running)
            {
                SetStatus(
                    UploadStatusIndicator,
                    UploadStatusText,
                    TestStatus.Completed);
            }

            SetStatus(
                DownloadStatusIndicator,
                DownloadStatusText,
                TestStatus.Running);

            return;
        }

        if (message.Contains("Upload failed", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus(
                UploadStatusIndicator,
                UploadStatusText,
                TestStatus.Failed);

            return;
        }

        if (message.Contains("Download failed", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus(
                DownloadStatusIndicator,
                DownloadStatusText,
                TestStatus.Failed);

            return;
        }

        if (message.Contains("traceroute", StringComparison.OrdinalIgnoreCase))
        {
            if (GetStatus(DnsStatusText) == TestStatus.Running)
            {
                SetStatus(
                    DnsStatusIndicator,
                    DnsStatusText,
                    TestStatus.Completed);
            }

            // Reads the selected profile, not the run copy. The combo box is disabled during a
            // run, so it still holds the profile the run started from.
            if (_selectedProfile?.RunTraceroute == true)
            {
                SetStatus(
                    TracerouteStatusIndicator,
                    TracerouteStatusText,
                    TestStatus.Running);
            }
        }
    }

    /// <summary>
    /// Maps progress-callback text to row states in the same way, checked in order with early
    /// returns. Text mentioning both DNS and traceroute only matches the DNS branch.
    /// </summary>
    private void ProcessProgressForStatus(int progress, string text)
    {
        if (text.Contains("Monitoring phase completed", StringComparison.OrdinalIgnoreCase))
        {
            if (_selectedProfile?.RunInternetQuality == true)
            {
                SetStatus(
                    InternetStatusIndicator,
                    InternetStatusText,
                    _internetWarningDetected
                        ? TestStatus.Warning
                        : TestStatus.Completed);
            }

            // Monitoring rows are closed only if they are still Running. A Warning set earlier by
            // a timeout or failed SQL check survives the phase change.
            if (GetStatus(PingStatusText) == TestStatus.Running)
            {
                SetStatus(
                    PingStatusIndicator,
                    PingStatusText,
                    TestStatus.Completed);
            }

            if (_selectedProfile?.RunSqlPortTest == true
                && GetStatus(SqlStatusText) == TestStatus.Running)
            {
                SetStatus(
                    SqlStatusIndicator,
                    SqlStatusText,
                    TestStatus.Completed);
            }

            return;
        }

        if (text.Contains("DNS", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus(
                DnsStatusIndicator,
                DnsStatusText,
                TestStatus.Running);

            return;
        }

        if (text.Contains("Traceroute", StringComparison.OrdinalIgnoreCase))
        {
            if (GetStatus(DnsStatusText) == TestStatus.Running)
            {
                SetStatus(
                    DnsStatusIndicator,
                    DnsStatusText,
                    TestStatus.Completed);
            }

            if (_selectedProfile?.RunTraceroute == true)
            {
                SetStatus(
                    TracerouteStatusIndicator,
                    TracerouteStatusText,
                    TestStatus.Running);
            }

            return;
        }

        // Fallback: if no DNS text was seen by 95% progress, the DNS row is switched to Running so
        // it does not sit at Pending near the end.
        if (progress >= 95 && GetStatus(DnsStatusText) == TestStatus.Pending)
        {
            SetStatus(
                DnsStatusIndicator,
                DnsStatusText,
                TestStatus.Running);
        }
    }

    /// <summary>
    /// Derives the final state of every applicable row from the run result. Rows excluded by the
    /// profile are left untouched, so they keep their Skipped state from ResetStatusPanel.
    /// </summary>
    private void FinalizeEngineStatuses(
        DiagnosticsRunResult result,
        TestProfile profile)
    {
        SetStatus(
            SystemInfoStatusIndicator,
            SystemInfoStatusText,
            result.SystemInfo is null
                ? TestStatus.Warning
                : TestStatus.Completed);

        if (profile.RunInternetQuality)
        {
            // Recomputed from all collected internet results rather than from the streaming flag,
            // with the same rule: any failure or nonzero packet loss gives Warning.
            bool internetWarning = result.InternetResults.Any(item =>
                !item.Success || item.PacketLoss > 0);

            SetStatus(
                InternetStatusIndicator,
                InternetStatusText,
                internetWarning
                    ? TestStatus.Warning
                    : TestStatus.Completed);
        }

        // A missing ping monitoring result is treated as Failed, because ping rows are monitored
        // in every profile.
        if (result.PingMonitoring is null)
        {
            SetStatus(
                PingStatusIndicator,
                PingStatusText,
                TestStatus.Failed);
        }
        else
        {
            SetStatus(
                PingStatusIndicator,
                PingStatusText,
                result.PingMonitoring.FailedChecks > 0
                    ? TestStatus.Warning
                    : TestStatus.Completed);
        }

        if (profile.RunSqlPortTest)
        {
            if (result.SqlMonitoring is null)
            {
                SetStatus(
                    SqlStatusIndicator,
                    SqlStatusText,
                    TestStatus.Failed);
            }
            else
            {
                TestStatus status = result.SqlMonitoring.FailedChecks == 0
                    ? TestStatus.Completed
                    : result.SqlMonitoring.SuccessfulChecks == 0
                        ? TestStatus.Failed
                        : TestStatus.Warning;

                SetStatus(
                    SqlStatusIndicator,
                    SqlStatusText,
                    status);
            }
        }

        if (profile.RunIperf)
        {
            int totalRuns = result.IperfRuns.Count;

            int successfulUploads =
                result.IperfRuns.Count(run =>
                    run.UploadResult?.Success == true);

            int successfulDownloads =
                result.IperfRuns.Count(run =>
                    run.DownloadResult?.Success == true);

            // Upload and download are graded separately. Zero runs means Failed, all runs
            // successful means Completed, some successful means Warning, and none means Failed.
            // For example, 3 runs with 2 successful uploads show Warning with "2/3 runs OK". With
            // a single run the default label is used instead of a count.
            TestStatus uploadStatus = totalRuns == 0
                ? TestStatus.Failed
                : successfulUploads == totalRuns
                    ? TestStatus.Completed
                    : successfulUploads > 0
                        ? TestStatus.Warning
                        : TestStatus.Failed;

            TestStatus downloadStatus = totalRuns == 0
                ? TestStatus.Failed
                : successfulDownloads == totalRuns
                    ? TestStatus.Completed
                    : successfulDownloads > 0
                        ? TestStatus.Warning
                        : TestStatus.Failed;

            SetStatus(
                UploadStatusIndicator,
                UploadStatusText,
                uploadStatus,
                totalRuns > 1
                    ? $"{successfulUploads}/{totalRuns} runs OK"
                    : null);

            SetStatus(
                DownloadStatusIndicator,
                DownloadStatusText,
                downloadStatus,
                totalRuns > 1
                    ? $"{successfulDownloads}/{totalRuns} runs OK"
                    : null);
        }

        TestStatus dnsStatus;

        // No DNS results at all counts as Failed. Otherwise the same all, some or none grading
        // applies, e.g. 3 of 4 successful gives Warning labelled "3/4 tests OK".
        if (result.DnsResults.Count == 0)
        {
            dnsStatus = TestStatus.Failed;
        }
        else
        {
            int successfulDns =
                result.DnsResults.Count(item => item.Success);

            dnsStatus = successfulDns == result.DnsResults.Count
                ? TestStatus.Completed
                : successfulDns > 0
                    ? TestStatus.Warning
                    : TestStatus.Failed;
        }

        SetStatus(
            DnsStatusIndicator,
            DnsStatusText,
            dnsStatus,
            result.DnsResults.Count > 0
                ? $"{result.DnsResults.Count(item => item.Success)}" +
                  $"/{result.DnsResults.Count} tests OK"
                : null);

        if (profile.RunTraceroute)
        {
            // A missing or unsuccessful traceroute is only a Warning, never Failed.
            SetStatus(
                TracerouteStatusIndicator,
                TracerouteStatusText,
                result.TracerouteResult?.Success == true
                    ? TestStatus.Completed
                    : TestStatus.Warning);
        }
    }

    /// <summary>
    /// Writes the HTML report into a fixed folder under the user's Documents. The open button is
    /// enabled only once Generate returns a path. Any exception is logged, and the report row is
    /// marked Failed.
    /// </summary>
    private void GenerateReport(DiagnosticsRunResult result)
    {
        SetStatus(
            ReportStatusIndicator,
            ReportStatusText,
            TestStatus.Running);

        try
        {
            string reportFolder = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.MyDocuments),
                "DorbeTo Toolkit Reports"
            );

            var reportService = new HtmlReportService();

            _lastReportPath = reportService.Generate(
                result,
                reportFolder
            );

            OpenReportButton.IsEnabled = true;
            SetStatus(
                ReportStatusIndicator,
                ReportStatusText,
                TestStatus.Completed);

            AddLog("");
            AddLog("HTML report created:");
            AddLog(_lastReportPath);
        }
        catch (Exception ex)
        {
            AddLog("");
            AddLog("Report generation failed: " + ex.Message);
            OpenReportButton.IsEnabled = false;
            SetStatus(
                ReportStatusIndicator,
                ReportStatusText,
                TestStatus.Failed);
        }
    }
    private void OpenReportButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The path is checked again at click time because the file may have been deleted since the
        // report was created. In that case the button is disabled to avoid repeated failures.
        if (string.IsNullOrWhiteSpace(_lastReportPath)
            || !File.Exists(_lastReportPath))
        {
            MessageBox.Show(
                "Report nije pronađen.",
                "DorbeTo Toolkit",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            OpenReportButton.IsEnabled = false;

            return;
        }

        try
        {
            // UseShellExecute hands the file to the shell, so it opens in whatever application is
            // associated with its extension.
            Process.Start(
                new ProcessStartInfo
                {
                    FileName = _lastReportPath,
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Report se ne može otvoriti:\n\n" + ex.Message,
                "DorbeTo Toolkit",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Only requests cancellation. The awaiting StartButton_Click does the cleanup, logging and
    /// status marking once the engine returns or throws.
    /// </summary>
    private void StopButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_cancellationTokenSource is null)
        {
            return;
        }

        // The button is disabled right away so repeated clicks during the wind-down do nothing
        // visible. SetRunningState(false) in the run's finally block sets it again.
        StopButton.IsEnabled = false;
        ProgressText.Text = "Stopping diagnostics and preparing report...";

        AddLog("");
        AddLog("Stop requested by user...");

        _cancellationTokenSource.Cancel();
    }

    private void SetRunningState(bool isRunning)
    {
        StartButton.IsEnabled = !isRunning;
        StopButton.IsEnabled = isRunning;
        ProfileComboBox.IsEnabled = !isRunning;

        RunSqlCheckBox.IsEnabled = !isRunning;
        // The SQL text boxes are editable only when idle and the SQL box is ticked, matching the
        // rule in UpdateSqlControls.
        bool sqlTextBoxesEnabled = !isRunning && RunSqlCheckBox.IsChecked == true;
        SqlHostTextBox.IsEnabled = sqlTextBoxesEnabled;
        SqlPortTextBox.IsEnabled = sqlTextBoxesEnabled;

        StartButton.Content = isRunning
            ? "RUNNING..."
            : "START DIAGNOSTICS";
    }

    /// <summary>
    /// Used after cancellation. Finished rows keep their result, while every row still Running or
    /// Pending becomes a Warning labelled "Stopped", or "Not created" for the report row.
    /// </summary>
    private void MarkRunningStatusesAsStopped()
    {
        MarkStatusIfRunningOrPending(
            InternetStatusIndicator,
            InternetStatusText,
            "Stopped");

        MarkStatusIfRunningOrPending(
            PingStatusIndicator,
            PingStatusText,
            "Stopped");

        MarkStatusIfRunningOrPending(
            SqlStatusIndicator,
            SqlStatusText,
            "Stopped");

        MarkStatusIfRunningOrPending(
            UploadStatusIndicator,
            UploadStatusText,
            "Stopped");

        MarkStatusIfRunningOrPending(
            DownloadStatusIndicator,
            DownloadStatusText,
            "Stopped");

        MarkStatusIfRunningOrPending(
            DnsStatusIndicator,
            DnsStatusText,
            "Stopped");

        MarkStatusIfRunningOrPending(
            TracerouteStatusIndicator,
            TracerouteStatusText,
            "Stopped");

        MarkStatusIfRunningOrPending(
            ReportStatusIndicator,
            ReportStatusText,
            "Not created");
    }
    /// <summary>
    /// Used after an unexpected exception. Unfinished rows become Failed instead of Warning, and
    /// skipped or already finished rows are kept.
    /// </summary>
    private void MarkRunningStatusesAsFailed()
    {
        MarkStatusIfRunningOrPending(
            InternetStatusIndicator,
            InternetStatusText,
            "Failed",
            TestStatus.Failed);

        MarkStatusIfRunningOrPending(
            PingStatusIndicator,
            PingStatusText,
            "Failed",
            TestStatus.Failed);

        MarkStatusIfRunningOrPending(
            SqlStatusIndicator,
            SqlStatusText,
            "Failed",
            TestStatus.Failed);

        MarkStatusIfRunningOrPending(
            UploadStatusIndicator,
            UploadStatusText,
            "Failed",
            TestStatus.Failed);

        MarkStatusIfRunningOrPending(
            DownloadStatusIndicator,
            DownloadStatusText,
            "Failed",
            TestStatus.Failed);

        MarkStatusIfRunningOrPending(
            DnsStatusIndicator,
            DnsStatusText,
            "Failed",
            TestStatus.Failed);

        MarkStatusIfRunningOrPending(
            TracerouteStatusIndicator,
            TracerouteStatusText,
            "Failed",
            TestStatus.Failed);

        MarkStatusIfRunningOrPending(
            ReportStatusIndicator,
            ReportStatusText,
            "Not created",
            TestStatus.Failed);
    }

    /// <summary>
    /// Changes a row only if it has not reached a final state. Status defaults to Warning when the
    /// caller gives none.
    /// </summary>
    private static void MarkStatusIfRunningOrPending(
        Ellipse indicator,
        TextBlock textBlock,
        string text,
        TestStatus status = TestStatus.Warning)
    {
        TestStatus currentStatus = GetStatus(textBlock);

        if (currentStatus == TestStatus.Running
            || currentStatus == TestStatus.Pending)
        {
            SetStatus(indicator, textBlock, status, text);
        }
    }
    private void AddIncidentLog(Incident incident)
    {
        // Unknown severity values fall through to a generic tag, so a new severity still produces
        // a log line instead of throwing.
        string severityText = incident.Severity switch
        {
            IncidentSeverity.Info => "[INFO]",
            IncidentSeverity.Warning => "[WARNING]",
            IncidentSeverity.Critical => "[CRITICAL]",
            IncidentSeverity.Recovered => "[RECOVERED]",
            _ => "[INCIDENT]"
        };

        AddLog(
            $"{severityText} " +
            $"{incident.Source} - {incident.Title}: " +
            $"{incident.Message}");
    }

    /// <summary>
    /// Keeps the row's color, label and Tag in step. The Tag copy is what GetStatus reads, so any
    /// row change must go through here. A custom text replaces the default label but keeps the
    /// status color.
    /// </summary>
    private static void SetStatus(
        Ellipse indicator,
        TextBlock textBlock,
        TestStatus status,
        string? customText = null)
    {
        Brush brush = status switch
        {
            TestStatus.Pending => CreateBrush(100, 116, 139),
            TestStatus.Running => CreateBrush(96, 165, 250),
            TestStatus.Completed => CreateBrush(74, 222, 128),
            TestStatus.Warning => CreateBrush(250, 204, 21),
            TestStatus.Failed => CreateBrush(248, 113, 113),
            TestStatus.Skipped => CreateBrush(71, 85, 105),
            _ => CreateBrush(100, 116, 139)
        };

        indicator.Fill = brush;
        textBlock.Foreground = brush;
        textBlock.Tag = status;

        textBlock.Text = customText ?? status switch
        {
            TestStatus.Pending => "Pending",
            TestStatus.Running => "Running",
            TestStatus.Completed => "Completed",
            TestStatus.Warning => "Warning",
            TestStatus.Failed => "Failed",
            TestStatus.Skipped => "Not used by profile",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// A TextBlock whose Tag was never set by SetStatus reads as Pending.
    /// </summary>
    private static TestStatus GetStatus(TextBlock textBlock)
    {
        return textBlock.Tag is TestStatus status
            ? status
            : TestStatus.Pending;
    }

    /// <summary>
    /// Freezing makes the brush read-only, which lets WPF skip change tracking for it.
    /// </summary>
    private static Brush CreateBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();

        return brush;
    }
    private void UpdateSqlControls()
    {
        // InitializeComponent can raise checkbox events before all controls
        // have been assigned. Guard is required for WPF startup safety.
        if (RunSqlCheckBox is null
            || SqlHostTextBox is null
            || SqlPortTextBox is null
            || SqlOptionDescriptionText is null)
        {
            return;
        }

        // Editing is also blocked while a run is active, so mid-run checkbox events cannot
        // re-enable the host and port boxes.
        bool isEnabled = RunSqlCheckBox.IsChecked == true
            && _cancellationTokenSource is null;

        SqlHostTextBox.IsEnabled = isEnabled;
        SqlPortTextBox.IsEnabled = isEnabled;

        SqlOptionDescriptionText.Text = isEnabled
            ? "SQL endpoint monitoring is enabled"
            : "SQL test will be skipped";
    }

    /// <summary>
    /// Returns a new profile instead of changing the configured one, so turning SQL off for one run
    /// never alters the profile kept in the combo box. SQL is enabled only when both the flag and
    /// the profile allow it.
    /// </summary>
    private static TestProfile CreateRunProfile(
        TestProfile source,
        bool runSql)
    {
        return new TestProfile
        {
            Name = source.Name,
            Description = source.Description,

            TotalDurationSeconds = source.TotalDurationSeconds,
            PingIntervalSeconds = source.PingIntervalSeconds,
            SqlCheckIntervalSeconds = source.SqlCheckIntervalSeconds,

            IperfDurationSeconds = source.IperfDurationSeconds,
            IperfIntervalSeconds = source.IperfIntervalSeconds,

            RunInternetQuality = source.RunInternetQuality,
            RunSqlPortTest = runSql && source.RunSqlPortTest,
            RunIperf = source.RunIperf,
            RunTraceroute = source.RunTraceroute
        };
    }

    /// <summary>
    /// Picks the largest unit that is at least 1. For example, 3725 seconds gives "1 h 2 min" (the
    /// seconds are dropped), 90 gives "1 min 30 sec", and 45 gives "45 sec".
    /// </summary>
    private static string FormatDuration(int totalSeconds)
    {
        var duration = TimeSpan.FromSeconds(totalSeconds);

        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours} h {duration.Minutes} min";
        }

        if (duration.TotalMinutes >= 1)
        {
            return $"{(int)duration.TotalMinutes} min {duration.Seconds} sec";
        }

        return $"{duration.Seconds} sec";
    }

    private void AddLog(string message)
    {
        // Stamps each entry with local wall-clock time in 24-hour form. The latest entry is then
        // scrolled into view, so the list follows the run as it grows.
        string time = DateTime.Now.ToString("HH:mm:ss");

        LogList.Items.Add($"{time}  {message}");

        if (LogList.Items.Count > 0)
        {
            LogList.ScrollIntoView(LogList.Items[^1]);
        }
    }
}
