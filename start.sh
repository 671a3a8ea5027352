#!/usr/bin/env bash
# Starts the device stand-ins on 127.0.0.1, points the scanners at them and runs the app in the
# console host. A second start on the same machine finds the ports taken and uses the units there.
set -e
cd "$(dirname "$0")"
dotnet build G70xToolMP.slnx -v q -nologo -clp:ErrorsOnly
unit() { dotnet stubs/G70xDevice/bin/Debug/net10.0/G70xDevice.dll "$@" >/dev/null 2>&1 & }
trap 'kill $(jobs -p) 2>/dev/null' EXIT
unit 5101 BTP7v1 "G709 Galley" serial=G709-0101 beacon
unit 5102 SoulV2 "Soul Cabin" serial=SOUL-0102 update
unit 5103 SoulV1 "Soul Classic" serial=SOUL-0103
unit 5104 BTP9 "G708 Coach" serial=G708-0104 off=7
unit 5105 Bootloader "G709Bootloader" serial=BOOT-0105
unit 5106 BTP7v1 "Other Beacon" serial=OTHER-0106
unit 5201 BTP7v1 "BTP7 USB" serial=USB-0201
export ISERIAL_BLE=${ISERIAL_BLE:-127.0.0.1:5101,127.0.0.1:5102,127.0.0.1:5103,127.0.0.1:5104,127.0.0.1:5105,127.0.0.1:5106}
export ISERIAL_HID=${ISERIAL_HID:-127.0.0.1:5201}
sleep 1
dotnet stubs/ConsoleHost/bin/Debug/net10.0/ConsoleHost.dll
