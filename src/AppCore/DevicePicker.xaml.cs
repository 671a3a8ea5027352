/*
 * Lists the BLE and HID devices that the shared platform scanners find, and raises events when the
 * user asks to open or update one of them. The constructor narrows BLE discovery to five name
 * filters and HID discovery to one VID/PID pair. It routes both scanners' discovery events into
 * one handler, which keeps a bound observable collection in step. Start launches HID only after
 * BLE starts, and Stop waits for the BLE scan-ended event before clearing the list. Both selection
 * events are posted to the main thread before they are raised.
 */
using G70xToolMP.Converters;
using ISerialMAUI.Controls;
using ISerialMP;
using ISerialMP.Interop;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;

namespace G70xToolMP.AppCore {
    /// <summary>
    /// Picker used in early stage of communictation, when there is no device connected yet.
    /// </summary>
    public partial class DevicePicker : ContentView {
        private readonly INative native;
        private readonly NativeBLE ble;
        private readonly NativeHID hid;
        private ObservableCollection<PickerRecord> devices;
        /// <summary>
        /// Volatile because Stop polls this flag from a Task.Run thread while bleScannerEnded
        /// clears it.
        /// </summary>
        private volatile bool stopping;
        private PickerRecord? selectedRecord;


        public event EventHandler<UniversalDeviceRecord>? DeviceSelected;
        public event EventHandler<UniversalDeviceRecord>? DeviceUpdateSelected;
        public bool IsScanning => ble.ScannerRunning;

        protected void onDeviceSelected(UniversalDeviceRecord record) {
            // Subscribers run later on the main thread, not during this call, so they can touch UI
            // whatever thread raised the selection.
            MainThread.BeginInvokeOnMainThread(() => {
                DeviceSelected?.Invoke(this, record);
            });
        }

        protected void onDeviceUpdateSelected(UniversalDeviceRecord record) {
            MainThread.BeginInvokeOnMainThread(() => {
                DeviceUpdateSelected?.Invoke(this, record);
            });
        }

        /// <summary>
        /// Connected hides the picker, and the other three listed states show it; any other value
        /// leaves visibility unchanged.
        /// </summary>
        public ConnectionState ConnectionState {
            set {
                switch(value) {
                    case ConnectionState.Connected:
                        IsVisible = false;
                        break;
                    case ConnectionState.Connecting:
                    case ConnectionState.Disconnecting:
                    case ConnectionState.Disconnected:
                        IsVisible = true;
                        break;
                    default:
                        break;
                }
            }
        }

        public DevicePicker() {
            InitializeComponent();
        
            native = AppX.ISerial;
            AppX.ISerial.BLE.AdvertisementTimeout = 10000;  // increased for BLE discocery due to complex response from device

            ble = native.BLE;
            ble.NewDeviceDiscovered += deviceEvent;
            ble.BLEScanEnded += bleScannerEnded;

            // The scanner object comes from AppX.ISerial, so filters are cleared first; only these
            // five names then apply.
            ble.ScanFilters.Clear();
            ble.ScanFilters.Add("G709");
            ble.ScanFilters.Add("V709");
            ble.ScanFilters.Add("G709Bootloader");
            ble.ScanFilters.Add("G708");
            ble.ScanFilters.Add("Soul");

            hid = native.HID;
            hid.NewDeviceDiscovered += deviceEvent;
            hid.ScanFilters.Clear();
            hid.ScanFilters.Add(VidPidPair.STM_HID_CubeMX);

            cylonEye.IsRunning = false;

            devices = [];
            devicesView.ItemsSource = devices;

            this.Loaded += DevicePicker_Loaded;
        }

        private void DevicePicker_Loaded(object? sender, EventArgs e) {
            // Only on WinUI: the width is set to 5 less than the parent's width once, at load; a
            // non-visual parent is left alone.
            if(DeviceInfo.Current.Platform == DevicePlatform.WinUI) {
                VisualElement? parent = this.Parent as VisualElement;
                if(parent != null) {
                    WidthRequest = parent.Width - 5;
                }
            }
        }
        /// <summary>
        /// Only the first selected item is used, and it is ignored unless it is a
        /// UniversalDeviceRecord.
        /// </summary>
        private void DevicesView_SelectionChanged(object? sender, SelectionChangedEventArgs e) {
            if(e.CurrentSelection.Count > 0) {
                UniversalDeviceRecord? record = e.CurrentSelection[0] as UniversalDeviceRecord;
                if(record != null) {
                    onDeviceSelected(record);
                }
            }
        }
        public void Refresh() {
            devices.Clear();
        }


        public bool Start() {
            // A null ble yields null rather than false, so Start returns false. The HID scanner
            // starts only after BLE succeeds, and its result is ignored.
            if(ble?.ScannerRunning == false) {
                if(ble?.StartScanner() == true) {
                    cylonEye.IsRunning = true;
                    hid.StartScanner();
                    return true;
                }
            }
            return false;
        }

        public async Task Stop() {
            // Nothing happens unless BLE is scanning, so HID is not stopped on its own.
            if(ble.ScannerRunning) {
                devicesView.IsEnabled = false;
                // The flag is set before the scanners are stopped, so a quick end event cannot
                // clear it before it is raised.
                stopping = true;
                ble.StopScanner();
                hid.StopScanner();
                // The await completes only after bleScannerEnded sets stopping to false. Only then
                // are the list cleared and the view re-enabled.
                await Task.Run(() => { while(stopping) { Thread.Sleep(1); } });
                devices.Clear();
                cylonEye.IsRunning = false;
                devicesView.IsEnabled = true;
            }
        }

        private void bleScannerEnded(object? sender, EventArgs e) {
            cylonEye.IsRunning = false;
            stopping = false;
        }

        private void deviceEvent(object? sender, UniversalDeviceRecord e) {
            try {
                PickerRecord record = new(e);
                // The new wrapper matches a listed one only through PickerRecord's Equals.
                int index = devices.IndexOf(record);

                // Available or Connected adds a record or updates it in place. Any other presence
                // removes a listed record, and unlisted ones are ignored.
                if(e.DeviceEvent == DevicePresence.Available || e.DeviceEvent == DevicePresence.Connected) {
                    if(index < 0) {
                        devices.Add(record);
                    }
                    else {
                        devices[index].Update(record.Record);
                    }
                }
                else if(index > -1) {
                    // The view is detached around the removal and rebound afterwards, so it
                    // reloads the whole collection.
                    devicesView.ItemsSource = null;
                    devices.RemoveAt(index);
                    devicesView.ItemsSource = devices;
                }
            }
            catch(Exception) {
            }
        }
        /// <summary>
        /// Reads the top bit of the third manufacturer-data byte: 0x85 &amp; 0x80 gives true, and
        /// 0x05 gives false. Non-BLE records, or BLE records with two or fewer bytes, give false.
        /// </summary>
        protected bool isItSelected(UniversalDeviceRecord r) {
            bool isIt = false;
            if(r is NativeBLE.DeviceRecord record) {
                if(record.ManufacturerData.Count > 2) {
                    isIt = Convert.ToBoolean(record.ManufacturerData.ToArray()[2] & 0x80);
                    return isIt;
                }
            }
            return isIt;
        }

        /// <summary>
        /// Keeps one highlighted row: the previous record is unmarked before the tapped one is
        /// marked.
        /// </summary>
        private void deviceTapped(object sender, TappedEventArgs e) {
            if(sender is Border border) {
                if(border.BindingContext is PickerRecord record) {
                    if(selectedRecord != null) {
                        selectedRecord.IsSelected = false;
                    }
                    selectedRecord = record;
                    selectedRecord.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// The button's BindingContext is its row's PickerRecord, and the wrapped record is what
        /// gets raised.
        /// </summary>
        private void openDeviceButtonClick(object? sender, EventArgs e) {
            if(sender is Button button) {
                if(button.BindingContext is PickerRecord record) {
                    onDeviceSelected(record.Record);
                }
            }
        }
        private void updateDeviceButtonClick(object? sender, EventArgs e) {
            if(sender is Button button) {
                if(button.BindingContext is PickerRecord record) {
                    onDeviceUpdateSelected(record.Record);
                }
            }
        }

    }
}
