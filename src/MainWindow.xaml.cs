/*
 * Runs a fax line test from one window. The user picks a network adapter and a BRU address,
 * connects and registers an extension, then sends a TIFF test document to a destination number and
 * waits for the result. ConnectAndRegisterAsync builds a separate session config, checks the
 * firewall, provisions the extension if needed, and creates a BruExtensionClient and a
 * FaxCallAgent. It routes their events back to the UI thread and only then copies the new values
 * into the shared _config. SendButton_Click places a call through the current agent and races fax
 * completion against a three-minute timeout and a hangup request. The busy flags are shared state
 * that UpdateButtonStates turns into enabled controls, and _closed is checked after awaits so that
 * work resuming after the window closes stops.
 */
using System.Net;
using HikariDenwa.Core.Theme;
using HikariDenwa.Shared.Firewall;
using Microsoft.Win32;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Windows;

namespace HikariDenwaFaxTester;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared configuration object. Its NetworkInterfaceName decides whether Register is enabled.
    /// Host, port, extension and password are overwritten only after a connection has been fully
    /// set up.
    /// </summary>
    private readonly FaxToolConfig _config;
    /// <summary>
    /// Current registration client. It is null before the first successful connection and while a
    /// new connection is being built, and every send or unregister path checks it first.
    /// </summary>
    private BruExtensionClient? _registrationClient;
    private FaxCallAgent? _callAgent;
    /// <summary>
    /// Host and adapter of the current connection. A Register click compares them to decide between
    /// re-registering and reconnecting, and a null host also means the configured extension and
    /// password may still be used.
    /// </summary>
    private string? _provisionedHost;
    private string? _provisionedNic;
    private bool _registered;
    private bool _sending;
    private bool _connecting;
    private bool _closed;
    private bool _convertingDocument;
    /// <summary>
    /// Created fresh for each send and completed by the Hangup button. It is null outside a send,
    /// so a hangup with no send in progress only reaches the agent.
    /// </summary>
    private TaskCompletionSource<bool>? _hangupRequested;

    public MainWindow(FaxToolConfig config)
    {
        InitializeComponent();
        // Centers the window in the work area. For example, with a work area at 0 and 1920 wide
        // and a window 800 wide, Left = 0 + (1920 - 800) / 2 = 560.
        Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - Width) / 2;
        Top = SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - Height) / 2;
        _config = config;

        // A detected IPv4 gateway takes priority. The configured BruHost is used only when none is
        // found.
        BruHostTextBox.Text = DetectDefaultGatewayAddress() ?? config.BruHost;
        ExtensionTextBlock.Text = config.ExtensionNumber;
        UpdateTestDocumentLabel();

        // appsettings.jsonに書かれたNIC名はこの端末のものとは限らない（使い回した・コピーした
        // ファイルに別端末のNIC名が入っていることがある）ため起動のたびに忘れ、毎回必ず手で
        // 選び直させる。
        _config.NetworkInterfaceName = "";
        // NetworkInterfaceName was just cleared, so nothing is selected and Register stays
        // disabled until the user picks an adapter.
        RefreshNicSelection();

        Closed += (_, _) =>
        {
            // Set before disposing so that continuations still awaiting firewall inspection or
            // provisioning see the window is gone and stop.
            _closed = true;
            // The agent is disposed before the client whose Transport it was created on.
            _callAgent?.Dispose();
            _registrationClient?.Dispose();
        };
        UpdateButtonStates();
    }

    private void RefreshNicSelection()
    {
        NicSelectionComboBox.ItemsSource = NicAddressResolver.GetSelectableNicNames();
        NicSelectionComboBox.SelectedItem = string.IsNullOrEmpty(_config.NetworkInterfaceName)
            ? null
            : _config.NetworkInterfaceName;
    }

    private void NicSelectionComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Clearing the selection stores an empty name, which disables Register again through
        // UpdateButtonStates.
        _config.NetworkInterfaceName = NicSelectionComboBox.SelectedItem as string ?? "";
        UpdateButtonStates();
    }

    // 稼働中のアダプターのうち、最初に見つかったIPv4のゲートウェイを返す。
    // 見つからなければnullを返し、呼び出し側は設定ファイルの値を使う。
    private static string? DetectDefaultGatewayAddress()
    {
        try
        {
            // Returns the first gateway, in enumeration order, among adapters that are Up. IPv6
            // gateways are skipped, and any exception while querying adapters yields null.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .SelectMany(nic => nic.GetIPProperties().GatewayAddresses)
                .Select(gateway => gateway.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private void AddDestinationCandidates(IReadOnlyList<string> numbers)
    {
        foreach (string number in numbers)
        {
            // Skips numbers already listed, so repeated notifications from the client do not add
            // duplicates.
            if (!DestinationNumberComboBox.Items.Contains(number))
            {
                DestinationNumberComboBox.Items.Add(number);
            }
        }
    }

    private void AppendLog(string message, DateTime? occurredAt = null)
    {
        DateTime time = occurredAt ?? DateTime.Now;
        // Prepends, so the newest line is on top, and ScrollToHome keeps it visible. Event
        // handlers pass the time they captured, so the stamp shows when the event fired rather
        // than when the dispatcher ran.
        LogTextBox.Text = $"{time:HH:mm:ss} {message}{Environment.NewLine}{LogTextBox.Text}";
        LogTextBox.ScrollToHome();
    }

    private void SetRegistrationStatus(bool registered)
    {
        // Called both for registration events from the client and after an unregister. Every path
        // that changes _registered ends here, so the buttons are refreshed.
        _registered = registered;
        RegistrationStatusTextBlock.Text = registered ? "登録成功" : "未登録";
        StatusProps.SetState(RegistrationStatusLamp, registered ? StatusState.Ok : StatusState.Idle);
        StatusProps.SetState(RegistrationStatusTextBlock, registered ? StatusState.Ok : StatusState.Idle);
        UpdateButtonStates();
    }

    private void UpdateButtonStates()
    {
        bool nicSelected = !string.IsNullOrEmpty(_config.NetworkInterfaceName);
        // Register needs an adapter and no registration, connection or send in progress. The
        // adapter box is locked under the same conditions, so the adapter cannot change under a
        // live connection.
        RegisterButton.IsEnabled = nicSelected && !_registered && !_connecting && !_sending;
        UnregisterButton.IsEnabled = _registrationClient != null && _registered && !_sending;
        // Send also waits for a document conversion, which writes the TIFF file that a send reads.
        SendButton.IsEnabled = _registrationClient != null && _registered && !_sending && !_convertingDocument;
        HangupButton.IsEnabled = _sending;
        ReplaceTestDocumentButton.IsEnabled = !_sending && !_convertingDocument;
        PreviewTestDocumentButton.IsEnabled = !_convertingDocument;
        NicSelectionComboBox.IsEnabled = !_registered && !_connecting && !_sending;
    }

    private void SaveTestDocumentSetting()
    {
        // Writes the setting into appsettings.json next to the executable, so a replaced document
        // survives a restart.
        TestDocumentSettingsStore.SaveTestDocument(
            Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            _config.TestDocumentPath,
            _config.TestDocumentSourceFileName);
    }

    // 送信で実際に使われるファイルと同じ場所。
    private string GetTestDocumentTiffPath()
    {
        // A relative TestDocumentPath is resolved under the executable's directory, and an
        // absolute one is returned unchanged by Path.Combine.
        return Path.Combine(AppContext.BaseDirectory, _config.TestDocumentPath);
    }

    private void UpdateTestDocumentLabel()
    {
        TestDocumentNameTextBlock.Text = FaxToolConfig.DescribeTestDocument(
            _config.TestDocumentPath, _config.TestDocumentSourceFileName);
        // The path is shown in the tooltip only when there is no source PDF name, that is, for a
        // document that was not converted from a chosen PDF.
        TestDocumentNameTextBlock.ToolTip = string.IsNullOrEmpty(_config.TestDocumentSourceFileName)
            ? TestDocumentNameTextBlock.Text + "（" + _config.TestDocumentPath + "）"
            : TestDocumentNameTextBlock.Text;
    }

    private async void ReplaceTestDocumentButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Filter = "PDFファイル (*.pdf)|*.pdf",
            Title = "テスト文書にするPDFを選択",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Set before the await so Send and Replace stay disabled during the conversion. The
        // finally block clears it on success and on failure.
        _convertingDocument = true;
        UpdateButtonStates();
        AppendLog("[テスト文書] " + dialog.FileName + " を変換しています...");
        try
        {
            // PDFからの変換出力は常に実行ディレクトリ下のassetsへ書く。
            string outputTiffPath = Path.Combine(AppContext.BaseDirectory, "assets", "CustomTestDocument.tif");
            int pages = await PdfToFaxTiffConverter.ConvertAsync(dialog.FileName, outputTiffPath,
                warning => AppendLog("[テスト文書] " + warning));
            // Stored as a relative path so that GetTestDocumentTiffPath resolves it under the
            // executable's directory again.
            _config.TestDocumentPath = Path.Combine("assets", "CustomTestDocument.tif");
            _config.TestDocumentSourceFileName = Path.GetFileName(dialog.FileName);
            UpdateTestDocumentLabel();
            AppendLog($"[テスト文書] 差し替えました（全{pages}ページ）。");
            // 保存に失敗しても差し替え自体は今回の起動中は効いているため、差し替えは戻さない。
            try
            {
                SaveTestDocumentSetting();
            }
            catch (Exception saveEx)
            {
                AppendLog("[テスト文書] 設定を保存できませんでした。差し替えは今回の起動中だけ有効です: " + saveEx.Message);
            }
        }
        catch (Exception ex)
        {
            AppendLog("[テスト文書] 変換に失敗しました: " + ex.Message);
        }
        finally
        {
            _convertingDocument = false;
            UpdateButtonStates();
        }
    }

    // Windows標準のダイアログを使うのはファイル選択だけで、プレビューはこのアプリ内に出す。
    private void PreviewTestDocumentButton_Click(object sender, RoutedEventArgs e)
    {
        string tiffPath = GetTestDocumentTiffPath();
        if (!File.Exists(tiffPath))
        {
            AppendLog("[テスト文書] プレビュー対象が見つかりません: " + tiffPath);
            return;
        }
        try
        {
            new TestDocumentPreviewWindow(tiffPath) { Owner = this }.Show();
        }
        catch (Exception ex)
        {
            AppendLog("[テスト文書] プレビューに失敗しました: " + ex.Message);
        }
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        await ConnectAndRegisterAsync();
    }

    private async Task ShowFirewallWarningAsync(IPAddress localAddress, string adapterName)
    {
        // No firewall inspection is done for a loopback address.
        if (IPAddress.IsLoopback(localAddress))
        {
            return;
        }
        // Passes an empty string when the process path is unavailable.
        FirewallInspection inspection = await FirewallInspector.InspectAsync(Environment.ProcessPath ?? "", adapterName);
        // The window may have closed while the inspection was awaited, and the warning must not be
        // shown on it then.
        if (_closed)
        {
            return;
        }
        FirewallWarning.ShowIfNeeded(this, inspection, localAddress.ToString(), message => AppendLog(message),
            "BRUからのSIP・FAX音声", "BRUからのSIP・FAX音声", "BRU", "エラーは出ないため、アプリの故障に見えます。");
    }

    // 接続先とNICが前回と同じなら既存の接続で登録し直し、違えば接続を作り直してから登録する。
    private async Task ConnectAndRegisterAsync()
    {
        // Guards against re-entry while a connection attempt is awaiting, in addition to the
        // disabled Register button.
        if (_connecting || _closed)
        {
            return;
        }

        string selectedNicName = _config.NetworkInterfaceName;
        if (string.IsNullOrEmpty(selectedNicName))
        {
            AppendLog("[接続] 使用するNICを選択してください。");
            return;
        }

        _connecting = true;
        UpdateButtonStates();
        try
        {
            string bruHost = BruHostTextBox.Text.Trim();
            if (bruHost.Length == 0)
            {
                AppendLog("[接続] BRU IPアドレスを入力してください。");
                return;
            }

            // Same host and adapter as the current connection: it registers again on the existing
            // client without provisioning again.
            if (_registrationClient != null && bruHost == _provisionedHost && selectedNicName == _provisionedNic)
            {
                IPAddress? connectedLocalAddress = _registrationClient.LocalAddress;
                await ShowFirewallWarningAsync(connectedLocalAddress, selectedNicName);
                if (_closed)
                {
                    return;
                }
                _registrationClient.StartRegistration(_config);
                return;
            }

            AppendLog(_provisionedHost == null
                ? "[接続] " + bruHost + " へ接続します..."
                : $"[接続] 接続先を{_provisionedHost}から{bruHost}へ切り替えます...");

            // The fields are cleared before disposal and stay null if any later step fails. The
            // next attempt therefore always builds a new connection, and Send and Unregister stay
            // disabled.
            FaxCallAgent? oldCallAgent = _callAgent;
            BruExtensionClient? oldClient = _registrationClient;
            _callAgent = null;
            _registrationClient = null;
            oldCallAgent?.Dispose();
            oldClient?.Dispose();

            // Built separately so a failed attempt leaves _config untouched.
            // TestDocumentSourceFileName is not copied.
            FaxToolConfig sessionConfig = new()
            {
                NetworkInterfaceName = selectedNicName,
                BruHost = bruHost,
                BruSipPort = _config.BruSipPort,
                LocalSipPort = _config.LocalSipPort,
                // 接続先から教えられた内線番号・認証情報は前回の接続先のものを引き継がない。
                // 引き継ぐと、教えられたかどうかにかかわらずスキップしてしまう。
                ExtensionNumber = _provisionedHost == null ? _config.ExtensionNumber : "",
                DigestPassword = _provisionedHost == null ? _config.DigestPassword : "",
                OutsideLineDialPrefix = _config.OutsideLineDialPrefix,
                RegistrationExpirySeconds = _config.RegistrationExpirySeconds,
                TestDocumentPath = _config.TestDocumentPath,
            };
            BruExtensionClient newClient;
            IPAddress localAddress;
            try
            {
                localAddress = BruExtensionClient.ResolveLocalAddress(sessionConfig);
                await ShowFirewallWarningAsync(localAddress, selectedNicName);
                if (_closed)
                {
                    return;
                }
                newClient = new BruExtensionClient(sessionConfig, localAddress);
            }
            catch (Exception ex)
            {
                AppendLog($"[接続] 初期化に失敗しました({ex.GetType().Name}: {ex.Message})。");
                return;
            }

            try
            {
                // 内線番号と認証パスワードが両方そろっていれば自動設定は行わない。
                bool fullyAutomated = !string.IsNullOrWhiteSpace(sessionConfig.ExtensionNumber)
                    && !string.IsNullOrWhiteSpace(sessionConfig.DigestPassword);
                if (!fullyAutomated
                    && !await CasProvisioningClient.TryAutoProvisionAsync(
                        sessionConfig, newClient.LocalAddress, message => AppendLog(message)))
                {
                    AppendLog(
                        FaxTestStages.FailurePrefix(FaxTestStage.Provisioning)
                        + " 内線番号の自動設定に失敗しました。上のログの理由を確認してください"
                        + "（このツールはNTTのBRUのIP端末収容に対応しています）。");
                    // The old client was already disposed, so after this no connection remains.
                    newClient.Dispose();
                    return;
                }
            }
            catch (Exception ex)
            {
                AppendLog($"{FaxTestStages.FailurePrefix(FaxTestStage.Provisioning)} "
                    + $"自動設定処理でエラーが発生しました({ex.GetType().Name}: {ex.Message})。");
                newClient.Dispose();
                return;
            }

            // Provisioning was awaited, so the window may have closed meanwhile.
            if (_closed)
            {
                // The window closed during provisioning, and the Closed handler has already run.
                newClient.Dispose();
                return;
            }

            // The agent uses the client's transport and local address, so both depend on one
            // connection.
            FaxCallAgent newAgent = new(newClient.Transport, sessionConfig, newClient.LocalAddress);
            newClient.OnLog += message =>
            {
                DateTime logTime = DateTime.Now;
                // BeginInvoke moves the update to the UI thread. The time is captured before
                // queueing so the log shows when the event fired.
                Dispatcher.BeginInvoke(() => AppendLog(message, logTime));
            };
            newClient.OnRegistrationStateChanged += registered =>
            {
                Dispatcher.BeginInvoke(() => SetRegistrationStatus(registered));
            };
            newClient.OnAssociatedNumbersFound += numbers =>
            {
                Dispatcher.BeginInvoke(() => AddDestinationCandidates(numbers));
            };
            newAgent.OnLog += message =>
            {
                DateTime logTime = DateTime.Now;
                Dispatcher.BeginInvoke(() => AppendLog(message, logTime));
            };

            // Shared state is committed only after provisioning succeeded. StartRegistration then
            // reads _config, which now carries the new host, port, extension and password.
            _config.BruHost = sessionConfig.BruHost;
            _config.BruSipPort = sessionConfig.BruSipPort;
            _config.ExtensionNumber = sessionConfig.ExtensionNumber;
            _config.DigestPassword = sessionConfig.DigestPassword;
            _registrationClient = newClient;
            _callAgent = newAgent;
            _provisionedHost = bruHost;
            _provisionedNic = selectedNicName;
            ExtensionTextBlock.Text = _config.ExtensionNumber;
            PcIpAddressTextBlock.Text = newClient.LocalAddress.ToString();
            // Registration is not awaited here. Its outcome arrives through
            // OnRegistrationStateChanged, which calls SetRegistrationStatus.
            newClient.StartRegistration(_config);
        }
        finally
        {
            // Runs on every return above, including early ones, so the Register button is never
            // left disabled.
            _connecting = false;
            UpdateButtonStates();
        }
    }

    // 登録済みの内線番号を解除（Expires: 0）する。
    private async void UnregisterButton_Click(object sender, RoutedEventArgs e)
    {
        if (_registrationClient == null)
        {
            return;
        }
        // Disabled directly to stop a second click during the await. SetRegistrationStatus then
        // recomputes every button.
        UnregisterButton.IsEnabled = false;
        bool unregisteredCleanly = await _registrationClient.UnregisterAsync();
        if (!unregisteredCleanly)
        {
            // BRUから解除への応答を確認できなかった場合、BRU側の登録は最長Expiresの秒数で
            // 自然に失効するので、それを明示してログに残す。
            AppendLog($"[登録解除] BRUからの解除の応答を確認できませんでした。BRU側の登録は最長{_config.RegistrationExpirySeconds}秒で自動的に消えます。");
        }
        // Marked unregistered whether or not the reply was confirmed. The client is kept, so a
        // later Register with the same host and adapter reuses it.
        SetRegistrationStatus(false);
    }

    // 通話を切断し、送信の完了を待っているタスクも抜けさせる。
    private void HangupButton_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[切断] ユーザー操作により切断します。");
        _callAgent?.Hangup();
        // TrySetResult makes repeated clicks harmless and releases a send that is waiting in
        // Task.WhenAny.
        _hangupRequested?.TrySetResult(true);
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // Captured once, so the whole send, including the final hangup and unsubscribing, uses the
        // same agent.
        FaxCallAgent? agent = _callAgent;
        if (agent == null)
        {
            AppendLog("[送信] BRUに接続されていません。");
            return;
        }

        string destination = DestinationNumberComboBox.Text.Trim();
        if (destination.Length == 0)
        {
            AppendLog("[送信] 宛先番号を入力してください。");
            return;
        }

        string tiffPath = GetTestDocumentTiffPath();
        if (!File.Exists(tiffPath))
        {
            AppendLog("[送信] テスト文書が見つかりません: " + tiffPath);
            return;
        }

        _sending = true;
        _hangupRequested = new TaskCompletionSource<bool>();
        UpdateButtonStates();

        T30AudioBridge bridge;
        try
        {
            // The bridge receives the TIFF path and the extension number.
            bridge = new T30AudioBridge(tiffPath, _config.ExtensionNumber);
        }
        catch (Exception ex)
        {
            AppendLog($"[送信] FAXエンジンの初期化に失敗しました: {ex.Message}");
            // There is no finally block yet at this point, so the flag is reset here by hand.
            _sending = false;
            UpdateButtonStates();
            return;
        }

        var completed = new TaskCompletionSource<(bool Success, int CompletionCode, int Pages, int BitRate)>();
        // TrySetResult keeps only the first completion report.
        bridge.OnFaxCompleted += (success, code, pages, bitRate) => completed.TrySetResult((success, code, pages, bitRate));

        // 呼び出し中は呼び出し音を、相手が話中なら話中音を鳴らす。
        Action handleRinging = () => bridge.StartRingbackAsync();
        // Captured by the busy handler so that a failed call can tell a busy line apart from other
        // failures.
        bool wasBusy = false;
        Action handleBusy = () =>
        {
            wasBusy = true;
            bridge.StartBusyToneAsync();
        };
        // These handlers are removed in the finally block, so they do not pile up across sends.
        agent.OnRinging += handleRinging;
        agent.OnBusy += handleBusy;

        try
        {
            bool callSucceeded = await agent.PlaceCallAsync(destination, bridge, bridge);
            // Ringback is stopped whether the call succeeded or failed.
            bridge.StopRingback();
            if (!callSucceeded)
            {
                string prefix = FaxTestStages.FailurePrefix(FaxTestStage.Call);
                if (wasBusy)
                {
                    AppendLog(prefix + " 話中のため、FAX送信できませんでした。");
                    // 話中音を3秒鳴らしてから止める。
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    bridge.StopBusyTone();
                    CaseFolderReportWriter.PromptAndWrite(this, FaxTestStages.FailureSummary(
                        FaxTestStage.Call, "話中のためFAX送信できず"));
                }
                else
                {
                    AppendLog(prefix + " 発信に失敗したため、FAX送信できませんでした。");
                    CaseFolderReportWriter.PromptAndWrite(this, FaxTestStages.FailureSummary(
                        FaxTestStage.Call, "発信失敗のためFAX送信できず"));
                }
                return;
            }

            AppendLog("[送信] 通話を確立しました。FAX送信中...");
            Task timeout = Task.Delay(TimeSpan.FromMinutes(3));
            // Waits for whichever happens first: fax completion, three minutes after the call was
            // established, or a hangup click.
            Task finished = await Task.WhenAny(completed.Task, timeout, _hangupRequested.Task);

            string resultSummary;
            if (finished == completed.Task)
            {
                (bool success, int code, int pages, int bitRate) = completed.Task.Result;
                if (success)
                {
                    AppendLog($"[送信] 完了しました。{pages}ページ送信（{bitRate}bps）。");
                    resultSummary = $"T.30送信成功、{pages}ページ、{bitRate}bps";
                }
                else
                {
                    string issue = FaxTestStages.DescribeT30Result(code);
                    string hint = FaxTestStages.HintForT30Result(code);
                    AppendLog($"{FaxTestStages.FailurePrefix(FaxTestStage.FaxNegotiation)}"
                        + $" 失敗しました(completion_code={issue})。{hint}".TrimEnd());
                    resultSummary = FaxTestStages.FailureSummary(
                        FaxTestStage.FaxNegotiation, $"T.30送信失敗(completion_code={issue})");
                }
            }
            else if (finished == _hangupRequested.Task)
            {
                AppendLog("[送信] 切断操作により中断しました。");
                resultSummary = "送信中にユーザー操作で切断";
            }
            else
            {
                AppendLog(FaxTestStages.FailurePrefix(FaxTestStage.FaxNegotiation)
                    + " 3分以内にFAX送信が終わらず、タイムアウトしました。");
                resultSummary = FaxTestStages.FailureSummary(FaxTestStage.FaxNegotiation, "送信がタイムアウト");
            }
            // Hangs up after each of the three outcomes, including a successful send, before the
            // report prompt.
            agent.Hangup();
            CaseFolderReportWriter.PromptAndWrite(this, resultSummary);
        }
        catch (Exception ex)
        {
            // An unexpected error ends the send without writing a report.
            AppendLog($"[送信] 予期しないエラーが発生しました({ex.GetType().Name}: {ex.Message})。");
        }
        finally
        {
            agent.OnRinging -= handleRinging;
            agent.OnBusy -= handleBusy;
            // The bridge and the event subscriptions are released on every path after the bridge
            // was created.
            bridge.Dispose();
            _sending = false;
            _hangupRequested = null;
            UpdateButtonStates();
        }
    }
}
