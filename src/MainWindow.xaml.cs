/*
 * Runs a serial-port programmer window for a locomotive decoder command station. The user opens a
 * port and sends bracketed text commands, and the window reads, writes and verifies configuration
 * variables (CVs), including the decoder address spread across CV 1, 17, 18 and 29. Received bytes
 * arrive on a serial worker thread and are passed to the UI thread. There they are cut into lines
 * and parsed for "<v cv value>" replies. Each reply is routed through shared state: a pending
 * single read, a pending write check, and an address workflow state machine with cached CV values.
 * Multi-step sequences are spaced by one 450 ms timer that holds a single queued action, and each
 * newly scheduled step replaces whatever was queued.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DccExProgrammerWpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bit 5 (value 32) of CV 29, which this code treats as the switch between short and long
    /// addressing. Address writes clear or set only this bit and keep the other CV 29 bits as they
    /// were read.
    /// </summary>
    private const int Cv29LongAddressBit = 0b0010_0000;

    /// <summary>
    /// Holds received text that has not yet ended in a line break, so a reply split across two
    /// chunks is rejoined. It is only touched on the UI thread.
    /// </summary>
    private readonly StringBuilder _receiveBuffer = new();
    /// <summary>
    /// One timer serves every delayed step, and _delayedAction is its single slot.
    /// </summary>
    private readonly DispatcherTimer _delayedActionTimer;

    private SerialPort? _serialPort;
    /// <summary>
    /// Current address step. While it is None, CV replies are not routed to any address handler.
    /// </summary>
    private AddressWorkflow _addressWorkflow = AddressWorkflow.None;
    /// <summary>
    /// _requestedAddressMode and _targetAddress are not cleared by ResetAddressWorkflow, so they
    /// survive between runs. They only affect messages while the workflow is VerifyingAddress.
    /// </summary>
    private AddressMode _requestedAddressMode = AddressMode.Short;
    private int? _targetAddress;

    /// <summary>
    /// Last successful values of the address-related CVs, filled by CacheCvValue and cleared by
    /// ResetAddressWorkflow.
    /// </summary>
    private int? _cachedCv1;
    private int? _cachedCv17;
    private int? _cachedCv18;
    private int? _cachedCv29;
    /// <summary>
    /// CV number whose reply should be copied into the Value box, or null when no single read is
    /// pending.
    /// </summary>
    private int? _pendingCvRead;
    /// <summary>
    /// Holds at most one write awaiting readback, and a new write replaces it.
    /// </summary>
    private PendingCvWriteVerification? _pendingCvWriteVerification;
    private Action? _delayedAction;

    public MainWindow()
    {
        InitializeComponent();

        // A DispatcherTimer ticks on the UI thread, so queued actions can touch controls and the
        // serial port without marshalling.
        _delayedActionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(450)
        };
        _delayedActionTimer.Tick += DelayedActionTimer_Tick;

        LoadSerialOptions();
        RefreshPorts();
        // The programming groups start disabled and are only enabled once a port opens.
        SetConnectedState(false, "Disconnected");
        SetAddressStatus("No address has been read yet.");
        AppendLog("Ready. Connect to your DCC-EX command station to begin.");
    }

    /// <summary>
    /// Starts from the command station's serial settings, 115200 baud 8N1. StopBits.None is left
    /// out because SerialPort refuses it.
    /// </summary>
    private void LoadSerialOptions()
    {
        BaudRateTextBox.Text = "115200";
        DataBitsTextBox.Text = "8";
        ParityComboBox.ItemsSource = Enum.GetValues<Parity>();
        ParityComboBox.SelectedItem = Parity.None;
        StopBitsComboBox.ItemsSource = new[] { StopBits.One, StopBits.OnePointFive, StopBits.Two };
        StopBitsComboBox.SelectedItem = StopBits.One;
    }

    private void RefreshPorts()
    {
        // Keeps the user's choice across a refresh when that port still exists, compared
        // case-insensitively; otherwise the first sorted port is selected.
        var previousSelection = PortComboBox.SelectedItem as string;
        var portNames = SerialPort.GetPortNames()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        PortComboBox.ItemsSource = portNames;

        if (!string.IsNullOrWhiteSpace(previousSelection) && portNames.Contains(previousSelection, StringComparer.OrdinalIgnoreCase))
        {
            PortComboBox.SelectedItem = previousSelection;
        }
        else if (portNames.Length > 0)
        {
            PortComboBox.SelectedIndex = 0;
        }

        AppendLog(portNames.Length == 0
            ? "No COM ports were found."
            : "Available COM ports: " + string.Join(", ", portNames));
    }

    private void RefreshPortsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshPorts();
    }

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // The same button toggles: an open port is closed instead.
        if (_serialPort?.IsOpen == true)
        {
            Disconnect();
            return;
        }

        var selectedPort = PortComboBox.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(selectedPort))
        {
            MessageBox.Show(this, "Select a COM port before connecting.", "COM Port Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Baud rate has a floor of 110 and no upper bound, and data bits must be 5 to 8. A bad
            // entry throws InvalidOperationException, which the catch below shows to the user.
            var baudRate = ParseRequiredInt(BaudRateTextBox.Text, "Baud rate", minValue: 110);
            var dataBits = ParseRequiredInt(DataBitsTextBox.Text, "Data bits", minValue: 5, maxValue: 8);
            // SelectedItem is an object, so the nullable cast gives null when nothing is selected,
            // and the default applies.
            var parity = (Parity?)ParityComboBox.SelectedItem ?? Parity.None;
            var stopBits = (StopBits?)StopBitsComboBox.SelectedItem ?? StopBits.One;

            // The 500 ms timeouts make a blocked write throw instead of hanging the UI;
            // SendRawCommand catches that. ASCII encoding governs both ReadExisting and Write.
            _serialPort = new SerialPort(
                selectedPort,
                baudRate,
                parity,
                dataBits,
                stopBits)
            {
                NewLine = "\n",
                Encoding = Encoding.ASCII,
                DtrEnable = false,
                RtsEnable = false,
                ReadTimeout = 500,
                WriteTimeout = 500
            };

            // The handler is attached before Open so it is in place when the first data arrives.
            _serialPort.DataReceived += SerialPort_DataReceived;
            _serialPort.Open();

            SetConnectedState(true, $"Connected to {selectedPort} at {baudRate} baud");
            AppendLog($"Connected to command station on {selectedPort}.");
        }
        catch (Exception ex)
        {
            AppendLog("Connection failed: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Disposes a port object that was created but failed to open, and returns the controls
            // to the disconnected state.
            Disconnect();
        }
    }

    /// <summary>
    /// The order matters: pending timers and workflows are cleared first so a delayed action cannot
    /// fire against a closed port. The handler is unhooked before Close so no further receive
    /// events arrive. The port is always disposed and released, and the UI returned to the
    /// disconnected state, even if closing throws.
    /// </summary>
    private void Disconnect()
    {
        try
        {
            CancelDelayedAction();
            ResetAddressWorkflow();
            ResetPendingCvVerification();

            if (_serialPort is not null)
            {
                _serialPort.DataReceived -= SerialPort_DataReceived;
                try
                {
                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();
                    }
                }
                finally
                {
                    _serialPort.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            AppendLog("Disconnect warning: " + ex.Message);
        }
        finally
        {
            _serialPort = null;
            SetConnectedState(false, "Disconnected");
            AppendLog("Disconnected from command station.");
        }
    }

    /// <summary>
    /// This handler runs on a serial port worker thread, not the UI thread. Reading happens here,
    /// but all buffer and UI work is marshalled through the Dispatcher so that _receiveBuffer is
    /// only ever touched on the UI thread. InvokeAsync does not wait for the UI thread, which may
    /// be inside Close waiting for this handler to return.
    /// </summary>
    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            // Reads the field from the worker thread; it can already be null after Disconnect.
            if (_serialPort is null)
            {
                return;
            }

            var incoming = _serialPort.ReadExisting();
            if (string.IsNullOrEmpty(incoming))
            {
                return;
            }

            // The chunk is captured by the closure, and the handler returns without waiting for
            // the UI thread.
            Dispatcher.InvokeAsync(() => HandleIncomingText(incoming), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            Dispatcher.InvokeAsync(() => AppendLog("Receive error: " + ex.Message));
        }
    }

    private void HandleIncomingText(string incoming)
    {
        _receiveBuffer.Append(incoming);

        while (true)
        {
            var bufferText = _receiveBuffer.ToString();
            // Either CR or LF ends a line. For example, the buffer "<v 1 3>\r\n<p" yields the line
            // "<v 1 3>" and keeps "<p" for the next chunk.
            var newlineIndex = bufferText.IndexOfAny(['\r', '\n']);
            if (newlineIndex < 0)
            {
                break;
            }

            var line = bufferText[..newlineIndex].Trim();
            var nextIndex = newlineIndex + 1;
            // Skips a whole run of CR and LF characters so "\r\n" counts as one break rather than
            // producing an extra empty line.
            while (nextIndex < bufferText.Length && (bufferText[nextIndex] == '\r' || bufferText[nextIndex] == '\n'))
            {
                nextIndex++;
            }

            // Rebuilds the buffer with only the text after the break, so the loop can pull out
            // several lines from one chunk.
            _receiveBuffer.Clear();
            _receiveBuffer.Append(bufferText[nextIndex..]);

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            AppendLog("Received: " + line);
            ApplyFriendlyResponseHints(line);
        }
    }

    private void ApplyFriendlyResponseHints(string line)
    {
        // CV replies are checked first. Other recognised lines only add a log hint and change no
        // state.
        if (TryParseCvResponse(line, out var cvNumber, out var cvValue))
        {
            HandleCvResponse(cvNumber, cvValue);
            return;
        }

        // This warning leaves the pending read, write check and address workflow untouched.
        if (line.Equals("<X>", StringComparison.OrdinalIgnoreCase))
        {
            AppendLog("Warning: Command station did not complete the last programming command.");
            return;
        }

        if (line.StartsWith("<p", StringComparison.OrdinalIgnoreCase) || line.StartsWith("<i", StringComparison.OrdinalIgnoreCase))
        {
            AppendLog("Status: Command station reported track or power information.");
        }
    }

    private void HandleCvResponse(int cvNumber, int cvValue)
    {
        // A negative value is this code's failure signal, for example "<v 29 -1>".
        if (cvValue < 0)
        {
            AppendLog($"Result: Could not read CV {cvNumber}.");

            if (_pendingCvRead == cvNumber)
            {
                _pendingCvRead = null;
            }

            if (_pendingCvWriteVerification?.CvNumber == cvNumber)
            {
                AppendLog($"Result: Verification for CV {cvNumber} failed.");
                ResetPendingCvVerification();
            }

            // Any failed read ends an active address workflow, whichever CV failed. The reset also
            // cancels any queued step.
            if (_addressWorkflow != AddressWorkflow.None)
            {
                SetAddressStatus($"Address operation failed because CV {cvNumber} could not be read.");
                ResetAddressWorkflow();
            }

            return;
        }

        // Caching comes before routing so the address handlers can find the CV 29 or CV 17 value
        // they need.
        CacheCvValue(cvNumber, cvValue);
        AppendLog($"Result: CV {cvNumber} = {cvValue}.");

        // One reply can serve the single read, the write check and the address workflow in the
        // same pass.
        if (_pendingCvRead == cvNumber)
        {
            CvValueTextBox.Text = cvValue.ToString(CultureInfo.InvariantCulture);
            AppendLog($"Success: Readback loaded into the Value box for CV {cvNumber}.");
            _pendingCvRead = null;
        }

        if (_pendingCvWriteVerification?.CvNumber == cvNumber)
        {
            HandlePendingCvWriteVerification(cvValue);
        }

        HandleAddressWorkflowCv(cvNumber, cvValue);
    }

    /// <summary>
    /// Compares the readback with the written value, then always clears the pending check, whether
    /// it matched or not.
    /// </summary>
    private void HandlePendingCvWriteVerification(int actualValue)
    {
        if (_pendingCvWriteVerification is null)
        {
            return;
        }

        if (actualValue == _pendingCvWriteVerification.ExpectedValue)
        {
            AppendLog($"Success: CV {_pendingCvWriteVerification.CvNumber} was written and verified as {actualValue}.");
        }
        else
        {
            AppendLog($"Warning: CV {_pendingCvWriteVerification.CvNumber} read back as {actualValue}, expected {_pendingCvWriteVerification.ExpectedValue}.");
        }

        ResetPendingCvVerification();
    }

    private void HandleAddressWorkflowCv(int cvNumber, int cvValue)
    {
        // Reading and verifying share one path and differ only in the final message. The preparing
        // states only wait for CV 29.
        switch (_addressWorkflow)
        {
            case AddressWorkflow.ReadingAddress:
            case AddressWorkflow.VerifyingAddress:
                HandleAddressReadOrVerifyCv(cvNumber, cvValue);
                break;

            case AddressWorkflow.PreparingShortWrite:
            case AddressWorkflow.PreparingLongWrite:
                HandleAddressWritePreparationCv(cvNumber, cvValue);
                break;
        }
    }

    private void HandleAddressReadOrVerifyCv(int cvNumber, int cvValue)
    {
        // The CV 29 reply chooses the next read. CV 17 is requested at once, without the timer
        // delay.
        if (cvNumber == 29)
        {
            if (IsLongAddressEnabled(cvValue))
            {
                AppendLog("Address mode detected: long address is enabled in CV 29.");
                SendRawCommand("<R 17>", "read long address high byte");
            }
            else
            {
                AppendLog("Address mode detected: short address is enabled in CV 29.");
                SendRawCommand("<R 1>", "read short address");
            }

            return;
        }

        // Replies for other CVs are ignored until CV 29 has been read in this workflow.
        if (_cachedCv29 is null)
        {
            return;
        }

        if (!IsLongAddressEnabled(_cachedCv29.Value) && cvNumber == 1)
        {
            FinalizeShortAddressRead(cvValue);
            return;
        }

        // In short mode, every CV except CV 1 is ignored.
        if (!IsLongAddressEnabled(_cachedCv29.Value))
        {
            return;
        }

        if (cvNumber == 17)
        {
            AppendLog("Long address high byte received. Reading long address low byte.");
            // CV 17 is already cached by now. CV 18 is queued 450 ms later, and the long address
            // is built from both values.
            ScheduleDelayedAction(() => SendRawCommand("<R 18>", "read long address low byte"));
            return;
        }

        if (cvNumber == 18)
        {
            // Guards against a CV 18 reply arriving before any CV 17 value was cached.
            if (_cachedCv17 is null)
            {
                return;
            }

            FinalizeLongAddressRead(_cachedCv17.Value, cvValue);
        }
    }

    private void HandleAddressWritePreparationCv(int cvNumber, int cvValue)
    {
        // Only the CV 29 reply starts the writes, because the new CV 29 value is derived from it.
        if (cvNumber != 29 || _targetAddress is null)
        {
            return;
        }

        var targetAddress = _targetAddress.Value;

        if (_addressWorkflow == AddressWorkflow.PreparingShortWrite)
        {
            // Clears only the long-address bit: a CV 29 of 38 becomes 6.
            var newCv29 = cvValue & ~Cv29LongAddressBit;
            AppendLog($"Writing short address {targetAddress} to CV 1.");
            // Timeline: write CV 1 at once, CV 29 about 450 ms later, switch to verification about
            // 900 ms later, then read CV 29 back about 1350 ms later.
            SendRawCommand($"<W 1 {targetAddress}>", "write short address to CV 1");

            ScheduleDelayedAction(() =>
            {
                AppendLog($"Writing CV 29 = {newCv29} so the decoder uses short addressing.");
                SendRawCommand($"<W 29 {newCv29}>", "enable short addressing in CV 29");
                ScheduleDelayedAction(() => ScheduleAddressVerification(AddressMode.Short, targetAddress));
            });

            return;
        }

        // For address 3000 this gives CV 17 = 192 + 11 = 203 and CV 18 = 184. A CV 29 of 6 becomes
        // 38.
        var (cv17Value, cv18Value) = CalculateLongAddressCvs(targetAddress);
        var updatedCv29 = cvValue | Cv29LongAddressBit;

        AppendLog($"Writing long address {targetAddress} to CV 17 and CV 18.");
        // Timeline: CV 17 at once, CV 18 at about 450 ms, CV 29 at about 900 ms, the verification
        // switch at about 1350 ms and the CV 29 readback at about 1800 ms. The closures use the
        // local targetAddress, so a later change to _targetAddress does not alter these writes.
        SendRawCommand($"<W 17 {cv17Value}>", "write long address high byte to CV 17");

        ScheduleDelayedAction(() =>
        {
            SendRawCommand($"<W 18 {cv18Value}>", "write long address low byte to CV 18");

            ScheduleDelayedAction(() =>
            {
                AppendLog($"Writing CV 29 = {updatedCv29} so the decoder uses long addressing.");
                SendRawCommand($"<W 29 {updatedCv29}>", "enable long addressing in CV 29");
                ScheduleDelayedAction(() => ScheduleAddressVerification(AddressMode.Long, targetAddress));
            });
        });
    }

    /// <summary>
    /// In a plain read, the status just reports the value. In verification with a target, it
    /// compares the value and the address mode against the target. The workflow is reset either
    /// way.
    /// </summary>
    private void FinalizeShortAddressRead(int address)
    {
        // Verification fails when the number differs, and also when a long address was requested
        // but the decoder reads back in short mode.
        var status = _addressWorkflow == AddressWorkflow.VerifyingAddress && _targetAddress is not null
            ? address == _targetAddress.Value && _requestedAddressMode == AddressMode.Short
                ? $"Success: Short address verified as {address}."
                : $"Warning: Short address read back as {address}, expected {GetAddressModeDisplayText(_requestedAddressMode)} {_targetAddress.Value}."
            : $"Current decoder address: short address {address}.";

        // Puts the address read back into the Address box so it can be verified or rewritten next.
        AddressTextBox.Text = address.ToString(CultureInfo.InvariantCulture);
        SetAddressStatus(status);
        AppendLog(status);
        ResetAddressWorkflow();
    }

    private void FinalizeLongAddressRead(int cv17, int cv18)
    {
        var address = DecodeLongAddress(cv17, cv18);
        var status = _addressWorkflow == AddressWorkflow.VerifyingAddress && _targetAddress is not null
            ? address == _targetAddress.Value && _requestedAddressMode == AddressMode.Long
                ? $"Success: Long address verified as {address}."
                : $"Warning: Long address read back as {address}, expected {GetAddressModeDisplayText(_requestedAddressMode)} {_targetAddress.Value}."
            : $"Current decoder address: long address {address}.";

        AddressTextBox.Text = address.ToString(CultureInfo.InvariantCulture);
        // The raw CV values go only into the status line, not the log.
        SetAddressStatus($"{status} CV17={cv17}, CV18={cv18}, CV29={_cachedCv29}.");
        AppendLog(status);
        ResetAddressWorkflow();
    }

    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        SendRawCommand(CommandTextBox.Text, "raw command");
    }

    private void CommandTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SendRawCommand(CommandTextBox.Text, "raw command");
            // Marks the key as handled so Enter is not processed further by the text box.
            e.Handled = true;
        }
    }

    private void ReadAddressButton_Click(object sender, RoutedEventArgs e)
    {
        StartAddressReadWorkflow(AddressWorkflow.ReadingAddress);
    }

    private void WriteAddressButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var address = ParseLocoAddressInput();
            // The mode comes from the value alone: 1 to 127 is written as short, and 128 or more
            // as long.
            var targetMode = GetAddressModeForAddress(address);

            // Resetting first cancels any queued step and clears the caches, so the fresh CV 29
            // read decides the new CV 29 value.
            ResetAddressWorkflow();
            _requestedAddressMode = targetMode;
            _targetAddress = address;
            _addressWorkflow = targetMode == AddressMode.Short
                ? AddressWorkflow.PreparingShortWrite
                : AddressWorkflow.PreparingLongWrite;

            SetAddressStatus($"Preparing to write {GetAddressModeDisplayText(targetMode)} {address}. Reading CV 29 first so the mode bit can be updated safely.");
            AppendLog($"Preparing to write {GetAddressModeDisplayText(targetMode)} {address}. Reading CV 29 first.");
            // The sequence continues in HandleAddressWritePreparationCv when the CV 29 reply
            // arrives.
            SendRawCommand("<R 29>", "read CV 29 before writing address");
        }
        catch (Exception ex)
        {
            AppendLog("Address entry error: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Invalid Address", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void VerifyAddressButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var address = ParseLocoAddressInput();
            var expectedMode = GetAddressModeForAddress(address);

            // The target is set before StartAddressReadWorkflow because the reset inside it clears
            // only the workflow state and caches, not the target or mode.
            _targetAddress = address;
            _requestedAddressMode = expectedMode;
            StartAddressReadWorkflow(AddressWorkflow.VerifyingAddress);
            SetAddressStatus($"Verifying that the decoder reads back as {GetAddressModeDisplayText(_requestedAddressMode)} {_targetAddress}.");
        }
        catch (Exception ex)
        {
            AppendLog("Address entry error: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Invalid Address", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ReadCvButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var cvNumber = ParseRequiredInt(CvTextBox.Text, "CV number", minValue: 1, maxValue: 1024);
            // Set before sending so the reply can be recognised and copied into the Value box.
            _pendingCvRead = cvNumber;
            SendRawCommand($"<R {cvNumber}>", $"read CV {cvNumber}");
        }
        catch (Exception ex)
        {
            AppendLog("CV entry error: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Invalid CV", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void WriteCvButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var cvNumber = ParseRequiredInt(CvTextBox.Text, "CV number", minValue: 1, maxValue: 1024);
            var value = ParseRequiredInt(CvValueTextBox.Text, "CV value", minValue: 0, maxValue: 255);

            _pendingCvWriteVerification = new PendingCvWriteVerification(cvNumber, value);
            SendRawCommand($"<W {cvNumber} {value}>", $"write CV {cvNumber}");

            // The readback shares the single timer slot. An address step scheduled within the next
            // 450 ms would replace it.
            ScheduleDelayedAction(() =>
            {
                AppendLog($"Reading CV {cvNumber} back to verify the write.");
                SendRawCommand($"<R {cvNumber}>", $"verify CV {cvNumber}");
            });
        }
        catch (Exception ex)
        {
            AppendLog("CV entry error: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Invalid CV", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PowerOnButton_Click(object sender, RoutedEventArgs e)
    {
        // Fixed commands are sent as written. Their replies are logged and only interpreted when
        // they match a pattern in ApplyFriendlyResponseHints.
        SendRawCommand("<1 PROG>", "turn programming track on");
    }

    private void PowerOffButton_Click(object sender, RoutedEventArgs e)
    {
        SendRawCommand("<0 PROG>", "turn programming track off");
    }

    private void SendVersionButton_Click(object sender, RoutedEventArgs e)
    {
        SendRawCommand("<s>", "get version and track status");
    }

    private void SendRebootButton_Click(object sender, RoutedEventArgs e)
    {
        SendRawCommand("<D RESET>", "reboot command station");
    }

    private void SendTrackCurrentButton_Click(object sender, RoutedEventArgs e)
    {
        SendRawCommand("<c>", "get track current");
    }

    private void SendCabCountButton_Click(object sender, RoutedEventArgs e)
    {
        SendRawCommand("<#>", "get number of supported cabs");
    }

    private void SendReadTrackManagerConfigButton_Click(object sender, RoutedEventArgs e)
    {
        SendRawCommand("<=>", "get track manager configuration");
    }

    private void SendReadRosterButton_Click(object sender, RoutedEventArgs e)
    {
        SendRawCommand("<JR>", "get roster");
    }

    private void ClearLogButton_Click(object sender, RoutedEventArgs e)
    {
        LogTextBox.Clear();
        AppendLog("Log cleared.");
    }

    private void SendRawCommand(string commandText, string actionDescription)
    {
        // The pattern rejects both a null port and a closed one. A queued workflow step that lands
        // here also shows the message box.
        if (_serialPort is not { IsOpen: true })
        {
            MessageBox.Show(this, "Connect to the command station first.", "Not Connected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var normalizedCommand = NormalizeCommand(commandText);
        if (string.IsNullOrWhiteSpace(normalizedCommand))
        {
            return;
        }

        try
        {
            // The "\n" terminator matches the port's NewLine setting.
            _serialPort.Write(normalizedCommand + "\n");
            AppendLog($"Sent: {actionDescription} ({normalizedCommand})");
            // Every sent command, including automatic workflow steps, replaces the text in the
            // command box.
            CommandTextBox.Text = normalizedCommand;
            CommandTextBox.SelectAll();
            CommandTextBox.Focus();
        }
        catch (Exception ex)
        {
            AppendLog("Send failed: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Send Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void StartAddressReadWorkflow(AddressWorkflow workflow)
    {
        // The reset cancels any queued step and clears the caches, but keeps the target and the
        // requested mode.
        ResetAddressWorkflow();
        _addressWorkflow = workflow;
        SetAddressStatus(workflow == AddressWorkflow.VerifyingAddress
            ? "Reading decoder address for verification."
            : "Reading decoder address. Checking CV 29 first to detect short vs. long mode.");
        AppendLog("Reading decoder address. Checking CV 29 first.");
        SendRawCommand("<R 29>", "read CV 29 to detect address mode");
    }

    /// <summary>
    /// There is no reset here, so caches from the write preparation stay in place until the CV 29
    /// readback overwrites them.
    /// </summary>
    private void ScheduleAddressVerification(AddressMode expectedMode, int expectedAddress)
    {
        _requestedAddressMode = expectedMode;
        _targetAddress = expectedAddress;
        _addressWorkflow = AddressWorkflow.VerifyingAddress;

        SetAddressStatus($"Address write sent. Waiting briefly, then reading the decoder back to verify {GetAddressModeDisplayText(expectedMode)} {expectedAddress}.");

        ScheduleDelayedAction(() =>
        {
            AppendLog("Starting address readback verification.");
            SendRawCommand("<R 29>", "read CV 29 to verify address mode");
        });
    }

    private void ScheduleDelayedAction(Action action)
    {
        // Stop followed by Start restarts the full 450 ms from this call.
        _delayedAction = action;
        _delayedActionTimer.Stop();
        _delayedActionTimer.Start();
    }

    private void DelayedActionTimer_Tick(object? sender, EventArgs e)
    {
        _delayedActionTimer.Stop();
        // The slot is emptied before invoking so an action can queue the next step. Clearing it
        // afterwards would erase that new step.
        var action = _delayedAction;
        _delayedAction = null;
        action?.Invoke();
    }

    private void CancelDelayedAction()
    {
        _delayedActionTimer.Stop();
        _delayedAction = null;
    }

    /// <summary>
    /// Leaves the target, requested mode, pending read and pending write check untouched.
    /// </summary>
    private void ResetAddressWorkflow()
    {
        CancelDelayedAction();
        _addressWorkflow = AddressWorkflow.None;
        _cachedCv1 = null;
        _cachedCv17 = null;
        _cachedCv18 = null;
        _cachedCv29 = null;
    }

    private void ResetPendingCvVerification()
    {
        _pendingCvWriteVerification = null;
    }

    private void CacheCvValue(int cvNumber, int cvValue)
    {
        // Only the CVs the address logic uses are cached. Others are just logged and routed.
        switch (cvNumber)
        {
            case 1:
                _cachedCv1 = cvValue;
                break;
            case 17:
                _cachedCv17 = cvValue;
                break;
            case 18:
                _cachedCv18 = cvValue;
                break;
            case 29:
                _cachedCv29 = cvValue;
                break;
        }
    }

    private void SetAddressStatus(string message)
    {
        AddressStatusTextBlock.Text = message;
    }

    private int ParseLocoAddressInput()
    {
        // Accepts 1 to 10239. The top value encodes as CV 17 = 231 and CV 18 = 255.
        return ParseRequiredInt(AddressTextBox.Text, "Address", minValue: 1, maxValue: 10239);
    }

    private static AddressMode GetAddressModeForAddress(int address)
    {
        return address <= 127 ? AddressMode.Short : AddressMode.Long;
    }

    /// <summary>
    /// "&lt;v 29 38&gt;" gives CV 29 = 38, and a trailing extra token is ignored. "&lt;v 29&gt;" or
    /// a line without both brackets returns false.
    /// </summary>
    private static bool TryParseCvResponse(string line, out int cvNumber, out int cvValue)
    {
        cvNumber = 0;
        cvValue = 0;

        if (!line.StartsWith('<') || !line.EndsWith('>'))
        {
            return false;
        }

        var inner = line[1..^1].Trim();
        if (!inner.StartsWith("v ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var tokens = inner.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 3)
        {
            return false;
        }

        return int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out cvNumber)
            && int.TryParse(tokens[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out cvValue);
    }

    private static bool IsLongAddressEnabled(int cv29Value)
    {
        return (cv29Value & Cv29LongAddressBit) != 0;
    }

    private static (int Cv17Value, int Cv18Value) CalculateLongAddressCvs(int address)
    {
        // For address 10239: 10239 / 256 = 39, so CV 17 = 231, and 10239 % 256 = 255.
        var cv17Value = 192 + (address / 256);
        var cv18Value = address % 256;
        return (cv17Value, cv18Value);
    }

    private static int DecodeLongAddress(int cv17, int cv18)
    {
        // Reverses CalculateLongAddressCvs: CV 17 = 203 and CV 18 = 184 give (11 × 256) + 184 =
        // 3000.
        return ((cv17 - 192) * 256) + cv18;
    }

    private static string GetAddressModeDisplayText(AddressMode mode)
    {
        return mode == AddressMode.Short ? "short address" : "long address";
    }

    private static string NormalizeCommand(string? input)
    {
        // "R 29" becomes "<R 29>" and " <s> " becomes "<s>". Null or blank input gives an empty
        // string, which SendRawCommand does not send.
        var command = (input ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(command))
        {
            return string.Empty;
        }

        if (!command.StartsWith('<'))
        {
            command = "<" + command;
        }

        if (!command.EndsWith('>'))
        {
            command += ">";
        }

        return command;
    }

    private void AppendLog(string message)
    {
        // Local time with milliseconds, which helps line up each reply with the 450 ms steps.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        LogTextBox.AppendText($"[{stamp}] {message}{Environment.NewLine}");
        LogTextBox.ScrollToEnd();
    }

    private void SetConnectedState(bool isConnected, string status)
    {
        StatusTextBlock.Text = status;
        ConnectButton.Content = isConnected ? "Disconnect" : "Connect";

        // Serial settings are locked while connected, and the programming groups are usable only
        // while connected.
        PortComboBox.IsEnabled = !isConnected;
        RefreshPortsButton.IsEnabled = !isConnected;
        BaudRateTextBox.IsEnabled = !isConnected;
        DataBitsTextBox.IsEnabled = !isConnected;
        ParityComboBox.IsEnabled = !isConnected;
        StopBitsComboBox.IsEnabled = !isConnected;

        BasicProgrammingGroupBox.IsEnabled = isConnected;
        ConsoleGroupBox.IsEnabled = isConnected;
        ToolsGroupBox.IsEnabled = isConnected;
        AdvancedConsoleGroupBox.IsEnabled = isConnected;
    }

    private static int ParseRequiredInt(string? text, string fieldName, int minValue, int? maxValue = null)
    {
        // NumberStyles.Integer allows surrounding spaces and a leading sign, and null text fails
        // to parse. The message names the field, for example "CV value must be between 0 and 255."
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
        {
            throw new InvalidOperationException($"{fieldName} must be a number.");
        }

        if (result < minValue || (maxValue.HasValue && result > maxValue.Value))
        {
            if (maxValue.HasValue)
            {
                throw new InvalidOperationException($"{fieldName} must be between {minValue} and {maxValue.Value}.");
            }

            throw new InvalidOperationException($"{fieldName} must be at least {minValue}.");
        }

        return result;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing the window goes through Disconnect, so the port is closed and any queued step is
        // cancelled.
        Disconnect();
        base.OnClosed(e);
    }

    private enum AddressMode
    {
        Short,
        Long
    }

    /// <summary>
    /// ReadingAddress and VerifyingAddress read CV 29 and then either CV 1 or CV 17 and 18. The two
    /// Preparing states wait for CV 29 before writing.
    /// </summary>
    private enum AddressWorkflow
    {
        None,
        ReadingAddress,
        PreparingShortWrite,
        PreparingLongWrite,
        VerifyingAddress
    }

    /// <summary>
    /// An immutable pair of CV number and written value, matched against the next reply for that
    /// CV.
    /// </summary>
    private sealed class PendingCvWriteVerification
    {
        public PendingCvWriteVerification(int cvNumber, int expectedValue)
        {
            CvNumber = cvNumber;
            ExpectedValue = expectedValue;
        }

        public int CvNumber { get; }

        public int ExpectedValue { get; }
    }
}
