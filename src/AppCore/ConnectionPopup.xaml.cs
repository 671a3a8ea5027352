/*
 * Shows a modal popup while a serial port is opened on a background task, the device version is
 * read, and a product-specific system object is built from it. Open starts the port work and then
 * awaits the popup. The task picks one of three create methods by product; each runs two queries
 * on the main thread and sets System on success. On success the popup closes itself. On failure it
 * logs, closes the port and shows the close button. Port and Util log text is appended to the log
 * label on the main thread.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using G70xSystem;
using ISerialMP;

namespace G70xToolMP.AppCore;
/// <summary>
/// Popup window that opens the port of a device and initialises it. 
///On phones the popup height is 80% of the display height.
/// </summary>
public partial class ConnectionPopup:Popup
{
	/// <summary>
	/// Page that shows and later closes this popup.
	/// </summary>
	Page owner;
	public ConnectionPopup(Page owner_)
	{
		InitializeComponent();
		owner= owner_;
		Padding = 0;
		this.Loaded += ConnectionPopup_Loaded;
		closeButton.Clicked += CloseButton_Clicked;
	}
	private void CloseButton_Clicked(object sender, EventArgs e)
	{
		Close();
	}
    private void ConnectionPopup_Loaded(object? sender, EventArgs e)
    {
        var deviceInfo = DeviceInfo.Current;
		if (deviceInfo.Platform== DevicePlatform.WinUI)
		{
			HeightRequest = 400;
			WidthRequest= 300;
		}
		else 
		{
			if (deviceInfo.Idiom== DeviceIdiom.Tablet)
			{
				HeightRequest = 400;
				WidthRequest= 300;
			}
			else
			{
                // Phone height is in device-independent units: a 2400 pixel display at density 3
                // gives 800, so HeightRequest is 640.
                var display_info = DeviceDisplay.Current.MainDisplayInfo;
                var h = display_info.Height / display_info.Density;
                HeightRequest = h*0.8f;
                WidthRequest = 300;
            }
		}
    }
    /// <summary>
    /// Stays null unless a create method completes both queries, so callers can read it once Open's
    /// await ends.
    /// </summary>
    public G70xSys? System { get; protected set; }
	public async Task Open(UniversalDeviceRecord record)
	{
		var options = new PopupOptions()
		{
			Shadow= null,
			CanBeDismissedByTappingOutsideOfPopup = false,
			Shape=null,
			PageOverlayColor = Colors.CadetBlue.WithAlpha(0.4f),
		};
		// Port work starts before the popup is shown and runs on its own task, so awaiting
		// ShowPopupAsync does not hold it up.
		openPort(record.MakePort);
		await owner.ShowPopupAsync(this,options);
    }
	protected void openPort(ISerial port)
	{
		// Routes Util logging into the popup; Close resets it to null.
		Util.LogHandler= writeLog;
		port.LogEvent+= Port_LogEvent;
		Task.Run(async () =>
		{
			var openAns = await port.Open();
			if (openAns.Result)
			{
				var sys = new G70xSys(port);
				var success = false;
				// A product not listed keeps success false and takes the failure path.
				if (await sys.GetVersion())
				{
					switch (sys.Product)
					{
						case Product.SoulV1:
							success = await createSoulV1(sys);
							break;
						case Product.BTP7v1:
					    case Product.BTP9:
							success = await createBTP7(sys);
							break;
					    case Product.SoulV2:
							success = await createSoulV2(sys);
							break;
						default:
							break;
					}
				}
				else
				{
					writeLogLine("Couldn't retrieve version string");
					port.Close();
				}
				if (success)
				{
					// On success the handler is removed before closing, so later port log text no
					// longer reaches this popup.
					port.LogEvent -= Port_LogEvent;
					Close();
				}
				else
				{
					// Controls are changed on the main thread; the close button is the way to
					// dismiss, since tapping outside is disabled.
					await MainThread.InvokeOnMainThreadAsync(() => 
					{
						writeLogLine("Hanshake incomplete.");
						port.Close();
						indicator.IsRunning= false;
						indicator.IsVisible = false;
						closeButton.IsVisible = true;
                    });

                }
				sys = null;
			}
			else
			{
				await MainThread.InvokeOnMainThreadAsync(() => 
				{
					writeLogLine(openAns.String);
					port.Close();
					indicator.IsRunning = false;
					indicator.IsVisible = false;
					closeButton.IsVisible = true;
                });
			}
		});



    }
    /// <summary>
    /// Async void, so callers on the background task do not wait for the popup to finish closing.
    /// </summary>
    protected async void Close()
    {
		Util.LogHandler = null;
		//Close the Popup on the UIThread.
        await MainThread.InvokeOnMainThreadAsync(async () =>
		{
			await owner.ClosePopupAsync<ConnectionPopup>(this);
        });
    }
    protected async Task<bool> createSoulV1(G70xSys sys_)
    {
		var success = false;
        // Both queries run inside the main-thread call; success is a captured variable read after
        // that call completes.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var soul = new Soul_V1(sys_);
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
        var success = false;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var btp7 = new BTP7v1(sys_);
			// Clears the port, if present, before the serial number query.
			btp7.Port?.Clear();
			if (await btp7.GetSerial())
			{
				if(await btp7.GetConfiguration())
				{
					System = btp7;
					success=true;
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
        var success = false;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var soul = new Soul_V2(sys_);
            if (await soul.GetSerial())
            {
                if (await soul.GetConfiguration())
                {
                    System = soul;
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
    private void Port_LogEvent(object? sender, string text)
    {
		writeLog(text);
    }
    protected void writeLog(string text)
	{
        // Not awaited, so log text may be appended after the caller returns.
        MainThread.InvokeOnMainThreadAsync(() =>
        {
			log.Text += text;
        });
    }
	protected void writeLogLine(string text)
	{
		// Adds the line break that writeLog does not add.
		writeLog(text + Environment.NewLine);
    }
}
