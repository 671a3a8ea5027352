/*
 * Hosts the app's main page, which swaps one content panel between a device picker and a
 * connected-device view. The constructor routes serial and AppX callbacks through a MAUI
 * synchronization context and wires theme, window and picker events. On tablets it also sizes the
 * layout from the design aspect ratio. Selecting a device stops scanning and opens a connection
 * popup, or a remote popup when remote mode is on; on success a SoulV2View replaces the picker. A
 * dropped connection or window deactivation puts the picker back, and orientation changes rescale
 * the bordered layout.
 */
using G70xSystem;
using ISerialMP;
using G70xToolMP.AppCore;

namespace G70xToolMP;


public partial class MainPage : ContentPage
{
    /// <summary>
    /// Holds the system from the last successful popup; tearing down the view does not clear it,
    /// and Window_Deactivated stops it but leaves the reference.
    /// </summary>
    protected G70xSys? sys = null;
    private SoulV2View? sView;    
    /// <summary>
    /// Chooses which popup a selection opens; tapping the SeeLeveL element toggles it.
    /// </summary>
    private bool remote = false;

    private string versionStr = "";
    
    /// <summary>
    /// These stay NaN unless the tablet branch runs, and HandleOrientation is only subscribed in
    /// that branch.
    /// </summary>
    private double screenHeight = double.NaN;
    private double screenWidth = double.NaN;
    
    public MainPage()
    {
        // One context instance is shared by the serial layer and AppX; Window_Destroying later
        // swaps the serial one for a plain SynchronizationContext.
        MAUISynchronizationContext mSync = new MAUISynchronizationContext();
        ISerial.UIContext = mSync;
        AppX.SetUIContext(mSync);
        AppX.SetPage(this);

        InitializeComponent();
        
        
        Microsoft.Maui.Controls.Application.Current!.RequestedThemeChanged += Current_RequestedThemeChanged;

        setDarkTheme(Application.Current.PlatformAppTheme == AppTheme.Dark);

        devicePicker.DeviceSelected += DevicePicker_DeviceSelected;
        devicePicker.DeviceUpdateSelected += DevicePicker_DeviceUpdateSelected;
        


       // The minor part is padded to two digits, so version 1.5 shows as "1.05".
       string verStr = $"{AppInfo.Version.Major}.{AppInfo.Version.Minor:00}";
       verLabel.Text = verStr;

       versionStr = $"Version {verStr}{Environment.NewLine}Build {AppInfo.Current.BuildString}";

        

        // Window lifecycle handlers are not attached on Windows, so resume and deactivate scanning
        // control applies only to other platforms.
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            AppX.Window.Resumed += AppWindow_Resumed;
            AppX.Window.Deactivated += Window_Deactivated;
            AppX.Window.Destroying += Window_Destroying;
        }

        if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
        {
            var dispInfo = DeviceDisplay.MainDisplayInfo;

            double designscreenTotalHeight = AppX.WindowsDesignHeight;
            double designscreenTotalWidth = AppX.WindowsDesignWidth;
            double designAspect = designscreenTotalHeight / designscreenTotalWidth;

            // The long and short sides are taken regardless of orientation. For example, 2560x1600
            // pixels at density 2 gives 1280 and 800, so screenHeight is 720 and Scale is 1.6.
            double maxScreenHeight = Math.Max(dispInfo.Width, dispInfo.Height) / dispInfo.Density;
            double maxScreenWidth = Math.Min(dispInfo.Width, dispInfo.Height) / dispInfo.Density;
            
            // Height is 90% of the short side, so the design fits the landscape height; width then
            // follows the design aspect.
            screenHeight = maxScreenWidth * 0.9f;
            screenWidth = screenHeight / designAspect;
            
            mainGrid.HeightRequest = screenHeight;
            mainGrid.WidthRequest = screenWidth;
            mainBorder.HeightRequest = screenHeight;
            mainBorder.WidthRequest = screenWidth;
            // The long/short ratio is what HandleOrientation multiplies by in portrait.
            AppX.Scale = maxScreenHeight / maxScreenWidth;

            DeviceDisplay.MainDisplayInfoChanged += DeviceDisplay_MainDisplayInfoChanged;

            Appearing += MainPage_Appearing;
        }

        Loaded += MainPage_Loaded;
    }



    private void Window_Destroying(object? sender, EventArgs e)
    {
        ISerial.UIContext = new SynchronizationContext();
        AppX.OnDestroy();
        
    }

    /// <summary>
    /// The picker stays stopped while the update popup is open and is restarted after it closes,
    /// whatever the outcome.
    /// </summary>
    private async void DevicePicker_DeviceUpdateSelected(object? sender, UniversalDeviceRecord e)
    {
        FirmwareUpdatePopup popup = new FirmwareUpdatePopup(e);
        await devicePicker.Stop();

        await popup.Open();
        
        devicePicker.Start();
    }

    private async void DevicePicker_DeviceSelected(object? sender, UniversalDeviceRecord e)
    {
        
        // In local mode a null record does nothing and scanning continues; in remote mode it
        // throws ArgumentNullException.
        if (!remote)
        {
            if (e != null)
            {
                ConnectionPopup popup = new ConnectionPopup(this);
                await devicePicker.Stop();
                await popup.Open(e);
                // A null System means no connection was made, so scanning resumes; on success the
                // picker stays stopped until the view reports a disconnect.
                if (popup.System != null)
                {
                    sys = popup.System;

                    sView = new SoulV2View(new Soul2Control(sys, e));
                    sView.ConnectionChanged += SystemView_ConnectionChanged;
                    dynamicPanel.Content = sView;
                    versionLayout.IsVisible = false;

                }
                else
                {
                    devicePicker.Start();
                }
            }


        }
        else
        {
            RemotePopup remotePopup = new RemotePopup(e ?? throw new ArgumentNullException("Null Record"));
            await devicePicker.Stop();
            await remotePopup.Open();

            if (remotePopup.System != null)
            {
                sys = remotePopup.System;

                sView = new SoulV2View(new Soul2Control(sys, e));
                sView.ConnectionChanged += SystemView_ConnectionChanged;
                dynamicPanel.Content = sView;
                versionLayout.IsVisible = false;
            }
            else
            {
                devicePicker.Start();
            }
        }

    }
    private void SystemView_ConnectionChanged(object? sender, bool e)
    {
        
        // The work runs on the main thread because it changes UI elements; only a false value
        // (disconnected) acts, and true is ignored.
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!e)
            {
                if (sender is SoulV2View sv)
                {
                    sv.ConnectionChanged -= SystemView_ConnectionChanged;
                    dynamicPanel.Content = devicePicker;
                    sView = null;
                    versionLayout.IsVisible = true;
                    devicePicker.Start();
                }

            }

        });

    }
    private void Current_RequestedThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        setDarkTheme(e.RequestedTheme == AppTheme.Dark);

        devicePicker.Refresh();
    }

    protected void setDarkTheme(bool val)
    {

        string logoStr = val? "seelevel_logo_w.png" : "seelevel_logo.png";
        ImageSource logo = ImageSource.FromFile(logoStr);
        seeLevelLogo.Source = logo;

        // The default Stroke of a fresh Border becomes the app-wide stroke; if it has none, black
        // or white is chosen by theme.
        Brush? src = new Border().Stroke;
        if (src == null)
        {
             if (!val) src = Brush.Black;
             else src = Brush.White;
        }

        AppX.DefaultBorderStroke = src;
    }




    private void AppWindow_Resumed(object? sender, EventArgs e)
    {
        // The check avoids starting a scan that is already running.
        if (!devicePicker.IsScanning) devicePicker.Start();


    }

    private void Window_Deactivated(object? sender, EventArgs e)
    {
        // While a dialog is open, deactivation is ignored so the dialog's session is not torn
        // down.
        if (!AppX.DialogIsOpen)
        {
            if (sView != null)
            {
                sView.ConnectionChanged -= SystemView_ConnectionChanged;
                dynamicPanel.Content = devicePicker;
                versionLayout.IsVisible = true;
                sView = null;
            }

                sys?.Stop();
            devicePicker.Stop();
        }
    }

    private async void MainPage_Loaded(object? sender, EventArgs e)
    {
        // Permissions are requested before the first scan, but their results are not checked;
        // scanning starts either way.
        await checkAndAskForPermissions();

        devicePicker.Start();
    }

    private async Task checkAndAskForPermissions()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();
        if (status != PermissionStatus.Granted) 
            status = await Permissions.RequestAsync<Permissions.Bluetooth>();

        status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
        if (status != PermissionStatus.Granted)
            status = await Permissions.RequestAsync<Permissions.StorageRead>();

        status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
        if (status != PermissionStatus.Granted)
            status = await Permissions.RequestAsync<Permissions.StorageWrite>();
    }

    private async void logoTapped(object? sender, TappedEventArgs e)
    {
        await this.DisplayAlertAsync("SeeLeveL Launch", versionStr, "OK");
    }

    private async void seeLevelTapped(object? sender, TappedEventArgs e)
    {
        

        
        
        setRemote(!remote);
        
    }

    protected void setRemote(bool val)
    {
        remote = val;

        
        remoteLabel.IsVisible = remote;

        // A thicker panel border is the visible cue that remote mode is on.
        dynamicPanel.StrokeThickness = remote? 2 : 0;
    }

    private void DeviceDisplay_MainDisplayInfoChanged(object? sender, DisplayInfoChangedEventArgs e)
    {
        HandleOrientation(e.DisplayInfo.Orientation);

    }
    private void MainPage_Appearing(object? sender, EventArgs e)
    {
        var dispInfo = DeviceDisplay.MainDisplayInfo;

        HandleOrientation(dispInfo.Orientation);


    }

    private void HandleOrientation(DisplayOrientation orientation)
    {
        // In portrait the border grows by Scale and the content is scaled to match (720 × 1.6 =
        // 1152 with the numbers above). Landscape restores the base size, and any other
        // orientation leaves the layout as it was.
        if (orientation == DisplayOrientation.Portrait)
        {
            mainBorder.HeightRequest = screenHeight * AppX.Scale; 
            mainBorder.WidthRequest = screenWidth * AppX.Scale;
            
            mainBorder.Content.Scale = AppX.Scale;
            
            mainBorder.StrokeThickness = 0;
            
            

        }
        else if (orientation == DisplayOrientation.Landscape)
        {
            mainBorder.HeightRequest = screenHeight;
            mainBorder.WidthRequest = screenWidth;

            mainBorder.Content.Scale = 1;
            mainBorder.StrokeThickness = 2;


            
        }
    }
}
