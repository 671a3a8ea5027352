/*
 * Wraps a device record for a picker and raises change notifications for selection, beacon and
 * tank state. The constructor and Update both parse BLE manufacturer data before storing the
 * record: byte 2 holds flag bits, and bytes 3 to 10 hold one tank value each. Equality and hashing
 * defer to the wrapped record.
 */
using ISerialMP;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace G70xToolMP.AppCore
{
	public class PickerRecord : INotifyPropertyChanged
	{
		protected bool isSelected = false;
		protected bool beacon = false;

		public event PropertyChangedEventHandler? PropertyChanged;

		private void OnPropertyChanged([CallerMemberName] string? name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		public IType PortType { get => Record.PortType; }

		public bool IsBLE { get => IsSelected && PortType == IType.BLE; }

		/// <summary>
		/// Also raises IsBLE, since that value is derived from IsSelected.
		/// </summary>
		public bool IsSelected { get => isSelected; set { if (isSelected != value) { isSelected = value; OnPropertyChanged(nameof(IsBLE));OnPropertyChanged(nameof(IsSelected)); } } }

		public bool UpdateEnabled { get; protected set; }

		public bool Beacon { get => beacon; set { if (beacon != value) { beacon = value; OnPropertyChanged(); } } }

		public string Description { get => Record.Description; }

		public UniversalDeviceRecord Record { get; protected set; }

		/// <summary>
		/// Holds eight zeros until a long enough BLE payload replaces the list.
		/// </summary>
		public List<int> TankState { get; protected set; } = new List<int>(new int[8]);

		public PickerRecord(UniversalDeviceRecord record_)
		{
			// Set from the description here; the flag bits parsed below can only add to it and
			// never clear it.
			UpdateEnabled |= record_.Description.Contains("G709");

			checkForBeacon(record_);

			Record = record_;
		}

		public void Update(UniversalDeviceRecord record_)
		{
			checkForBeacon(record_);

			Record = record_;
		}

		protected void checkForBeacon(UniversalDeviceRecord r)
		{
			if (r is ISerialMP.Interop.NativeBLE.DeviceRecord record)
			{
				byte[] data = record.ManufacturerData.ToArray();
				try
				{
					// For example, a flag byte of 0xC0 marks the record selected and
					// update-enabled, while 0x40 only enables updates.
					if (data.Length > 2)
					{
						// 0x80 is the IsEnabled flag.
						r.IsSelected = Convert.ToBoolean(data[2] & 0x80);
						Beacon = r.IsSelected;

						// 0x40 is the UpdateEnabled flag.
						UpdateEnabled |= Convert.ToBoolean(data[2] & 0x40);

						// Reads indices 3 to 10 once the payload has at least 14 bytes.
						if (data.Length > 13)
						{
							List<int> ts = new List<int>();

							// Tank state is 8 more bytes, one byte for each tank.
							for (int i = 0; i < 8; i++)
							{
								ts.Add(data[i + 3]);
							}

							TankState = ts;
							OnPropertyChanged(nameof(TankState));
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Matches either another PickerRecord or a bare device record, so a wrapper equals the
		/// record it holds.
		/// </summary>
		public override bool Equals(object? obj)
		{
			if (obj is PickerRecord r)
				return r.Record.Equals(Record);

			if (obj is UniversalDeviceRecord r2)
				return r2.Equals(Record);

			return false;
		}

		public override int GetHashCode() => Record.GetHashCode();
	}
}
