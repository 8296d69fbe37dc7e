#!/usr/bin/env bash
# make example: flashes a test image to one device stand-in over RS232 and to another over FTDI.
set -e
cd "$(dirname "$0")/../.."
dotnet build -nologo -v q examples/Flash/Flash.csproj
flash="mono examples/Flash/bin/Debug/net48/Flash.exe"
work=$(mktemp -d)
head -c 5000 /dev/urandom > "$work/image.bin"   # a multiple of 8 bytes, not of 1024
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

# Starts a device stand-in that keeps its flash in $work/$1.bin; sets tty to its terminal.
start_device() {
	stubs/device Demo 1.0 "$work/$1.bin" $2 > "$work/$1.tty" &
	pids+=($!)
	until [ -s "$work/$1.tty" ]; do sleep 0.1; done
	tty=$(head -n 1 "$work/$1.tty")
}

start_device rs232 app
echo "== RS232 on $tty (application running)"
LD_PRELOAD="$PWD/stubs/libptyshim.so" $flash rs232 "$tty" Demo "$work/image.bin"
cmp "$work/image.bin" "$work/rs232.bin" && echo "rs232: flash equals the image"
kill "${pids[0]}"

start_device ftdi
echo "== FTDI on $tty (bootloader)"
FTD2XX_DEVICES="Demo cable|DEMO0001|$tty" LD_LIBRARY_PATH="$PWD/stubs" \
	$flash ftdi "Demo cable (DEMO0001)" Demo "$work/image.bin"
cmp "$work/image.bin" "$work/ftdi.bin" && echo "ftdi: flash equals the image"
kill "${pids[1]}"
