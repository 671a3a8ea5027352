/*
 * Two one-way converters for bindings: one maps a port type to its icon file, the other maps a
 * selection flag to a row colour. ConvertBack throws in both.
 */
using System.Globalization;
using ISerialMP;

namespace G70xToolMP.Converters;

/// <summary>A port type to its icon.</summary>
public class PortToImageConverter : IValueConverter
{
	/// <summary>
	/// Any other value, including null, gives no image source.
	/// </summary>
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
	{
		IType.BLE => ImageSource.FromFile("port_ble.png"),
		IType.HID => ImageSource.FromFile("port_hid.png"),
		IType.Socket => ImageSource.FromFile("port_socket.png"),
		_ => null,
	};

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A row's IsSelected to its background colour.</summary>
public class BackGroundConverter : IValueConverter
{
	/// <summary>
	/// Only a boxed true matches; false, null or any non-bool value gives Transparent.
	/// </summary>
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> value is true ? Colors.LightSkyBlue : Colors.Transparent;

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
