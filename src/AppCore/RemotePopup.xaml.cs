/*
 * A popup that connects to a remote endpoint given as host and port text, in one of two modes
 * chosen by modeButton. In master mode it resolves the host, builds a Device from the resolved
 * socket record and the record passed to the constructor, and opens it. In slave mode it opens a
 * Terminal over the socket, reads the version and runs a product-specific handshake that fills
 * System. Log text from Util and from the port's LogEvent is appended to the on-screen log on the
 * main thread. These handlers are detached when the handshake succeeds or the popup is cancelled.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using G70xSystem;
using ISerialMP;
using ISerialMP.RemotePort;
using Device = ISerialMP.RemotePort.Device;
using Microsoft.Maui.Controls.Shapes;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime;
using System.Text.Json;

namespace G70xToolMP.AppCore;

public partial class RemotePopup : Popup
{
    /// <summary>
    /// Record given at construction; only master mode uses it, as the second argument to Device.
    /// </summary>
    private UniversalDeviceRecord deviceRecord;
    /// <summary>
    /// Slave-mode connection, set each time a slave open resolves an address.
    /// </summary>
    private Terminal terminal;
    /// <summary>
    /// Master-mode connection; it is closed before being replaced and on cancel.
    /// </summary>
    private Device device;

    public RemotePopup(UniversalDeviceRecord deviceRecord_)
	{
		InitializeComponent();

        deviceRecord = deviceRecord_;

        openButton.Clicked += OpenButton_Clicked;
        cancelButton.Clicked += CancelButton_Clicked;

    }

    /// <summary>
    /// Clears the global log handler so that Util stops writing into this popup after it closes.
    /// </summary>
    private void CancelButton_Clicked(object sender, EventArgs e)
    {
        device?.Close();
        Util.LogHandler = null;
        AppX.Page.ClosePopupAsync();
    }

    /// <summary>
    /// Filled by a create method only after its handshake queries all answer; otherwise it stays
    /// unset.
    /// </summary>
    public G70xSys System { get; protected set; }

    /// <summary>
    /// The returned tasks are not awaited, so each connection method catches and logs its own
    /// resolution errors.
    /// </summary>
    private void OpenButton_Clicked(object sender, EventArgs e)
    {
        if (modeButton.State)
        {
            openConnectionAsMaster(deviceRecord);
        }
        else
        {
            openConnectionAsSlave(deviceRecord);
        }
    }

    public async Task Open()
    {
        // The popup cannot be dismissed by tapping outside it, so it closes only through the
        // buttons or a successful handshake.
        PopupOptions popupOptions = new()
        {
            Shadow = null,
            CanBeDismissedByTappingOutsideOfPopup = false,
            Shape = null,
            PageOverlayColor = Colors.CadetBlue.WithAlpha(0.4f),
        };

        await AppX.Page.ShowPopupAsync(this, popupOptions);
    }

    protected async Task openConnectionAsSlave(UniversalDeviceRecord deviceRecord)
    {
        
        // The port text must parse as a UInt16 (0 to 65535); for example, "70000" fails and only
        // logs a message.
        if(UInt16.TryParse(portBox.Text, out UInt16 portNumber))
        {

            try
            {
                // A host name may resolve to several addresses, but only the first one is used.
                IPAddress[] ips = await Dns.GetHostAddressesAsync(addressBox.Text);

                if (ips != null && ips.Length > 0)
                {
                    UniversalDeviceRecord remoteDevice = new UniversalDeviceRecord(new ISerialMP.Socket.DeviceRecord(ips[0].ToString(), portNumber, false, false));

                    terminal = new Terminal(remoteDevice);

                    // openPort returns at once, because the open and the handshake run on a
                    // background task.
                    openPort(terminal);
                        
                }
            }
            catch (Exception ex)
            {
                writeLogLine(ex.Message);
            }
        }
        else
        {
                writeLogLine("Not a valid address port");
        }
        
    }

    protected void openPort(ISerial port)
    {
        // Util's global log is pointed at this popup for the whole handshake.
        Util.LogHandler = writeLog;
        port.LogEvent += Device_LogEvent;

        // Opens the port, reads the version, then picks a handshake by sys.Product; any failure
        // logs a message and closes the port.
        Task.Run(async () => {

            OperationResult openAns = await port.Open();

            bool success = false;

            if (openAns.Result)
            {
                G70xSys sys = new G70xSys(port);

                if (await sys.GetVersion())
                {
                    switch (sys.Product)
                    {
                        case Product.Soul_V1:
                            success = await createSoulV1(sys);
                            break;

                        case Product.BTP7_Controller:
                        case Product.BPT7_Test_Bench:
                            success = await createBTP7(sys);
                            break;

                        case Product.Soul_V2:
                            success = await createSoulV2(sys);
                            break;

                        // An unknown product leaves success false, so the port is closed with the
                        // incomplete-handshake message.
                        default:
                            break;
                    }
                }
                else
                {
                    // success stays false, so the branch below also logs and closes the port.
                    writeLogLine("Couldn't retrieve version string");
                    port.Close();

                }

                if (success)
                {
                    // Handlers are detached before the popup closes, so later port logs no longer
                    // reach this control.
                    Page owner = AppX.Page;
                    port.LogEvent -= Device_LogEvent;
                    Util.LogHandler = null;

                    await MainThread.InvokeOnMainThreadAsync(() => {

                        owner.ClosePopupAsync(this);

                    });
                }
                else
                {
                    await MainThread.InvokeOnMainThreadAsync(() => {

                        writeLogLine("Hanshake incomplete.");
                        port.Close();

                    });
                }

                sys = null;
            }
            else
            {
                await MainThread.InvokeOnMainThreadAsync(() => {

                    writeLogLine(openAns.String);
                    port.Close();

                });
            }
        });
    }

    protected async Task<bool> createSoulV1(G70xSys sys_)
    {
        bool success = false;

        // InvokeOnMainThreadAsync awaits the inner async lambda, so success is already set when
        // the method returns.
        await MainThread.InvokeOnMainThreadAsync(async () => {

            Soul_V1 soul = new Soul_V1(sys_);

            // System is assigned only if diagnostics and then tank configuration both answer.
            if (await soul.GetDiagnostics())
            {
                if (await soul.GetTankConfig())
                {
                    System = soul;

                    success = true;
                }
                else
                {
                    writeLogLine("No answer to tank configuration query.");
                }
            }
            else
            {
                writeLogLine("No answer to diagnostics query.");
            }

        });

        return success;
    }
    protected async Task<bool> createBTP7(G70xSys sys_)
    {
        bool success = false;

        await MainThread.InvokeOnMainThreadAsync(async () => {

            BTP7v1 btp7 = new BTP7v1(sys_);

            // The port is cleared, when present, before the serial number query.
            btp7.Port?.Clear();

            if (await btp7.GetSerial())
            {
                if (await btp7.GetConfiguration())
                {
                    System = btp7;

                    success = true;
                }
                else
                {
                    writeLogLine("No answer to configuration query");
                }
            }
            else
            {
                writeLogLine("No answer to serial number query");
            }
        });

        return success;
    }
    protected async Task<bool> createSoulV2(G70xSys sys_)
    {
        bool success = false;

        await MainThread.InvokeOnMainThreadAsync(async () => {

            Soul_V2 soul2 = new Soul_V2(sys_);

            // Same sequence as the BTP7 path, serial number then configuration, but without
            // clearing the port first.
            if (await soul2.GetSerial())
            {
                if (await soul2.GetConfiguration())
                {
                    System = soul2;

                    success = true;
                }
                else
                {
                    writeLogLine("No answer to configuration query");
                }
            }
            else
            {
                writeLogLine("No answer to serial number query");
            }
        });

        return success;
    }

    protected async Task openConnectionAsMaster(UniversalDeviceRecord deviceRecord)
    {
        if (UInt16.TryParse(portBox.Text, out UInt16 portNumber))
        {

            try
            {

                IPAddress[] ips = await Dns.GetHostAddressesAsync(addressBox.Text);

                if (ips != null && ips.Length > 0)
                {
                    UniversalDeviceRecord remoteDevice = new UniversalDeviceRecord(new ISerialMP.Socket.DeviceRecord(ips[0].ToString(), portNumber, false, false));

                    // Closing the previous device stops a second Open click from leaving the
                    // earlier connection open.
                    device?.Close();
                    device = new Device(remoteDevice, deviceRecord);

                    device.LogEvent += Device_LogEvent;

                    // The open result is not inspected; progress and errors reach the user only
                    // through LogEvent.
                    await device.Open();

                }
            }
            catch(Exception ex)
            {
                writeLogLine(ex.Message);
            }
        }
        else
        {
            writeLogLine("Not a valid address port");
        }

    }
       


    private void Device_LogEvent(object sender, string e)
    {
        // Trims line breaks from both ends, so each event ends up as exactly one log line.
        writeLogLine(e.Trim(Environment.NewLine.ToArray()));
        
    }

    protected void writeLog(string text)
    {
        // Marshals to the UI thread so that background tasks can log; the call is not awaited, and
        // the view scrolls to the newest text.
        MainThread.InvokeOnMainThreadAsync(() => {
            
            log.Text += text;

            _ = logScroll.ScrollToAsync(log, ScrollToPosition.End, animated: true);

        });
    }

    protected void writeLogLine(string text)
    {
        writeLog(text + Environment.NewLine);
    }
}
