/*
 * Edits the settings of a connected G70x system: eight GTank views, each tied by index to
 * System.Tanks, plus a brightness slider and two display checkboxes. Loaded starts the system and
 * feeds the level packets from its Update event into the tanks. Edits stay in the views and in the
 * backup tuple until WriteSettings copies them into System and calls Write. Presets move in and
 * out as JSON .s7x files, and Reload discards pending edits. fillUI and loadAnotherSystem detach
 * the slider and checkbox handlers while they set the controls, so those writes are not taken as
 * user edits.
 */
using System.Text.Json;
using CommunityToolkit.Maui.Storage;

namespace G70xToolMP.AppCore;

public partial class Soul2Control : ContentView
{
    public ISerialMP.UniversalDeviceRecord Record {get;protected set;}
    public GTank FocusedTank {get;protected set;}
    public bool ShowDisplayPanel=>System is G70xSystem.BTP7v1;
    public G70xSystem.G70xSys System {get;protected set;}
    public event EventHandler<GTank>? TankSwitched;
    public event EventHandler<GTank>? TankModified;
    public event EventHandler<bool>? DisplayChanged;

    /// <summary>
    /// Item1 is the brightness last read or written, while System.Brightness follows the slider
    /// live. Item2 and Item3 hold the pending always-on and C4P choices, while System keeps the
    /// values last read or written until WriteSettings copies them in. checkIfDisplayModified
    /// compares each pair.
    /// </summary>
    protected ValueTuple<int,bool,bool> backup;
    private List<GTank> tanks = new List<GTank>();

    private static readonly string android_file_type = "text/plain";
    private static readonly string ios_file_type = "com.pelralio.s7x";
    private static readonly string winui_file_type = ".s7x";
    /// <summary>
    /// Selects preset files per platform: an extension on Windows, a MIME type on Android and a
    /// uniform type identifier on iOS; other platforms get no entry.
    /// </summary>
    private static readonly FilePickerFileType customFileType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        { DevicePlatform.WinUI, new[]{ winui_file_type } },
        { DevicePlatform.Android, new[]{ android_file_type } },
        { DevicePlatform.iOS, new[]{ ios_file_type } },
    });

    public Soul2Control(G70xSystem.G70xSys sys,ISerialMP.UniversalDeviceRecord r)
    {
        InitializeComponent();
        System = sys;
        // List order sets the index shared with sys.Tanks and with the Levels of each update
        // packet, so reordering it pairs tanks with the wrong data.
        tanks.AddRange(new GTank[]{fresh1,grey1,black1,fresh2,grey2,black2,grey3,lpg});
        int i = 0;
        foreach(var t in tanks)
        {
            t.Level = 0;
            t.IsSelected=false;
            t.Clicked += Tank_Tapped;
            t.Modified += Tank_Modified;
            t.TankData = sys.Tanks[i++];
        }
        // lpg starts focused but unselected, so the selectTank(fresh1) call in Loaded sees a
        // different tank and does raise TankSwitched.
        FocusedTank = lpg;
        lpg.CalibrationButton.Clicked += CalibrationButton_Clicked;
        Record = r;
        BindingContext = Record;
        Loaded += Soul2Control_Loaded;
    }

    private async void CalibrationButton_Clicked(object? sender, EventArgs e)
    {
        if(sender is Button b)
        {
            // The button stays disabled while the calibration is awaited, so a second tap can't
            // start another one; the alert shows the system's last response either way.
            b.IsEnabled=false;
            if(await System?.CalibrateLPG()==true)
            {
                await AppX.Page.DisplayAlertAsync("Calibration OK",System.LastResponse.String,"OK");
            } else {
                await AppX.Page.DisplayAlertAsync("Calibration failed",System.LastResponse.String,"OK");
            }
            b.IsEnabled=true;
        }
    }

    public void Reload()
    {
        for(int i=0;i<tanks.Count;i++)
        {
            tanks[i].TankData = System.Tanks[i];
            tanks[i].IsModified=false;
        }
        // Brightness is restored from the baseline before fillUI, because fillUI copies System's
        // current values into backup; that copy also resets Items 2 and 3, dropping pending
        // checkbox changes.
        System.Brightness=(byte)backup.Item1;
        fillUI();
        checkIfDisplayModified();
    }

    protected void loadAnotherSystem(G70xSystem.G70xSys s)
    {
        for(int i=0;i<tanks.Count;i++)
        {
            tanks[i].TankData = s.Tanks[i];
            // A tank counts as modified only when the preset's data differs from what System
            // holds.
            tanks[i].IsModified=!tanks[i].TankData.Equals(System.Tanks[i]);
        }
        brSlider.ValueChanged -= BrSlider_ValueChanged;
        alwaysonCheck.CheckedChanged -= AlwaysonCheck_CheckedChanged;
        c4pModeCheck.CheckedChanged -= C4pModeCheck_CheckedChanged;
        // Brightness goes straight into System while backup.Item1 keeps the old baseline, so a
        // differing preset brightness shows as a pending display change; the checkbox values
        // become pending only through backup.
        System.Brightness=s.Brightness;
        backup.Item2 = s.AlwaysOnDisplay;
        backup.Item3 = s.C4PMode;
        alwaysonCheck.IsChecked = s.AlwaysOnDisplay;
        c4pModeCheck.IsChecked = s.C4PMode;
        brSlider.Value = System.Brightness;
        setBrightnessUI(System.Brightness);
        brSlider.ValueChanged += BrSlider_ValueChanged;
        alwaysonCheck.CheckedChanged += AlwaysonCheck_CheckedChanged;
        c4pModeCheck.CheckedChanged += C4pModeCheck_CheckedChanged;
        checkIfDisplayModified();
    }
    private void Tank_Modified(object? sender, EventArgs e)
    {
        if(sender is GTank t)
        {
            TankModified?.Invoke(this,t);
        }
    }

    private void Soul2Control_Loaded(object? sender, EventArgs e)
    {
        displayPanel.IsVisible = ShowDisplayPanel;
        // Update is subscribed before Start so packets raised once the system runs reach
        // System_Update.
        System.Update += System_Update;
        System.Start();
        selectTank(fresh1);
        description.Text = System.Serial + " " + System.VerStr;
        fillUI();
    }

    private void System_Update(object? sender, G70xSystem.G70xSys.UpdatePacket e)
    {
        for(int i=0;i<tanks.Count;i++)
        {
            // Each packet must carry at least one level per tank, in list order.
            tanks[i].Level = e.Levels[i];
        }
    }

    private void Tank_Tapped(object? sender, EventArgs e)
    {
        if(sender is GTank gt)
        {
            selectTank(gt);
            scrollTankToView(gt);
        }
    }

    protected void selectTank(GTank tank)
    {
        if(tank!=FocusedTank)
        {
            FocusedTank.IsSelected = false;
            FocusedTank = tank;
            FocusedTank.IsSelected = true;
            TankSwitched?.Invoke(this,FocusedTank);
        }
    }

    protected void scrollTankToView(GTank t)
    {
        // The first tank is scrolled to the start and any other is centered; the scroll is not
        // awaited.
        ScrollToPosition p = t == tanks[0] ? ScrollToPosition.Start : ScrollToPosition.Center;
        scroll.ScrollToAsync(t,p,true);
    }

    protected void fillUI()
    {
        // Without detaching, setting IsChecked and Value would run the handlers, which write
        // backup and System.Brightness while the snapshot is being taken.
        brSlider.ValueChanged -= BrSlider_ValueChanged;
        alwaysonCheck.CheckedChanged -= AlwaysonCheck_CheckedChanged;
        c4pModeCheck.CheckedChanged -= C4pModeCheck_CheckedChanged;
        backup.Item1=System.Brightness;
        backup.Item2=System.AlwaysOnDisplay;
        backup.Item3=System.C4PMode;
        alwaysonCheck.IsChecked = System.AlwaysOnDisplay;
        c4pModeCheck.IsChecked = System.C4PMode;
        brSlider.Value = System.Brightness;
        setBrightnessUI(System.Brightness);
        brSlider.ValueChanged += BrSlider_ValueChanged;
        alwaysonCheck.CheckedChanged += AlwaysonCheck_CheckedChanged;
        c4pModeCheck.CheckedChanged += C4pModeCheck_CheckedChanged;
    }
    public async Task LoadSettings()
    {
        FileResult? file = null;
        try {
            // DialogIsOpen is raised only while the picker is open; an exception from the picker
            // is ignored and leaves file null, so it ends like a cancel.
            AppX.DialogIsOpen=true;
            file = await FilePicker.PickAsync(new()
            {
                FileTypes = customFileType,
                PickerTitle = "Select Firmware File"
            });
        }
        catch(Exception) {}
        finally{AppX.DialogIsOpen=false;}
        if(file==null)
        {
            return;
        }
        // The test only checks that the extension contains s7x, so ".s7x" passes and ".txt" gets
        // the invalid-file alert.
        if(Path.GetExtension(file.FileName).Contains("s7x"))
        {
            try {
                using var reader = new StreamReader(await file.OpenReadAsync());
                var content = reader.ReadToEnd();
                var p = JsonSerializer.Deserialize<G70xSystem.G70xSys>(content);
                // A null deserialization result leaves the current values untouched.
                if(p is not null) loadAnotherSystem(p);
                await AppX.Page.DisplayAlertAsync("","Preset Loaded","Ok");
            }
            catch(Exception ex)
            {
                await AppX.Page.DisplayAlertAsync("Exception",ex.Message,"Ok");
            }
        }
        else
        {
            await AppX.Page.DisplayAlertAsync("Error","Invalid Preset File","Ok");
        }
    }

    public async Task SaveSettings()
    {
        if(await Permissions.CheckStatusAsync<Permissions.StorageWrite>()==PermissionStatus.Granted)
        {
            if(OperatingSystem.IsWindows() || OperatingSystem.IsIOSVersionAtLeast(14) || OperatingSystem.IsAndroid() || OperatingSystem.IsLinux())
            {
                // The whole System object is serialized, the same type LoadSettings deserializes.
                var j = JsonSerializer.Serialize(System,new JsonSerializerOptions { WriteIndented=true });
                // On .NET, Encoding.Default is UTF-8, so the bytes match the text that
                // LoadSettings reads back through StreamReader.
                using(var stream = new MemoryStream(global::System.Text.Encoding.Default.GetBytes(j)))
                {
                    // The short date becomes the file name and follows the current culture, so its
                    // format varies by locale; characters a file name can't hold, such as '/',
                    // become '-'.
                    string now = string.Join("-", DateTime.Now.ToShortDateString().Split(Path.GetInvalidFileNameChars()));
                    try {
                        AppX.DialogIsOpen=true;
                        await FileSaver.Default.SaveAsync($"{now}.s7x", stream);
                    }
                    catch (Exception ex)
                    {
                        await AppX.Page.DisplayAlertAsync("Exception", ex.Message, "Ok");
                    }
                    finally{AppX.DialogIsOpen=false;}
                }
            }
            else
            {
                await AppX.Page.DisplayAlertAsync("Error","Not supported on this platform","Ok");
            }
        }
        else
        {
            await AppX.Page.DisplayAlertAsync("Error", "No permission to save files", "Ok");
        }
    }
    public async Task WriteSettings()
    {
        // Pending checkbox values and tank edits are copied into System before Write; brightness
        // is already there, set live by setBrightnessUI.
        System.C4PMode = backup.Item3;
        System.AlwaysOnDisplay = backup.Item2;
        for(int i=0;i<tanks.Count;i++)
        {
            System.Tanks[i].Import(tanks[i].TankData);
        }
        if(await System.Write())
        {
            for(int i=0;i<tanks.Count;i++)
            {
                tanks[i].IsModified=false;
            }
            // The written values become the new baseline only after a successful write, which
            // clears the red display frame; on failure the edits stay pending and visible.
            backup.Item1=System.Brightness;
            backup.Item3=System.C4PMode;
            backup.Item2=System.AlwaysOnDisplay;
            checkIfDisplayModified();
        }
        // The device's last response is shown whether the write succeeded or not.
        await Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.DisplayAlertAsync("",System.LastResponse.String,"OK");
    }

    protected void checkIfDisplayModified()
    {
        bool modif = false;
        modif|=backup.Item1!=System.Brightness;
        modif|=backup.Item3!=System.C4PMode;
        modif|=backup.Item2!=System.AlwaysOnDisplay;
        displayPanel.Stroke = modif ? Brush.Red : Brush.Gray;
        displayPanel.StrokeThickness = modif ? 2 : 1;
        // DisplayChanged fires on every check, including when nothing is modified, so listeners
        // get the current state rather than only changes.
        DisplayChanged?.Invoke(this,modif);
    }

    private void C4pModeCheck_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        // The choice is kept as pending in backup; System keeps its value until WriteSettings.
        backup.Item3 = c4pModeCheck.IsChecked;
        checkIfDisplayModified();
    }

    private void AlwaysonCheck_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        backup.Item2 = alwaysonCheck.IsChecked;
        checkIfDisplayModified();
    }

    private void BrSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Moves within one whole number, such as 10.2 to 10.7, don't touch System.Brightness,
        // since both truncate to 10.
        var i = (int)e.NewValue;
        var o = (int)e.OldValue;
        if(i!=o)
        {
            setBrightnessUI( i );
        }
        checkIfDisplayModified();
    }
    protected void setBrightnessUI(int brightness)
    {
        System.Brightness=(byte)brightness;
        brLabel.Text = "BR " + brightness;
    }
    private async void keyButtonClicked(object sender, EventArgs e)
    {
        if( sender is Button button )
        {
            Keypad keypad = new(AppX.Page);
            int res = await keypad.Open();
            if(res>-1)
            {
                // A negative result counts as a cancel. Otherwise the key shows as three hex
                // digits, so 42 becomes 02A, and goes into System at once, outside the backup
                // tracking.
                button.Text = "Key: " + res.ToString("X3");
                System.SaveKey=(ushort)res;
            }
        }
    }

    private void closeButtonClicked(object sender, EventArgs e)
    {
        // Stops the system that Loaded started.
        System.Stop();
    }
}
