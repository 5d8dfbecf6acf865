#!/bin/sh
# Stand-in for the hardware-ID generator: writes a .data file of this machine's own facts
# (machine id, host name, processor, network addresses) into its own folder and exits.
dir=$(cd "$(dirname "$0")" && pwd)
host=$(cat /proc/sys/kernel/hostname)
{
    echo "machine-id: $(cat /etc/machine-id 2>/dev/null)"
    echo "host: $host"
    echo "processor: $(uname -m) $(grep -m 1 -E '^(model name|CPU part)' /proc/cpuinfo | cut -d: -f2- | sed 's/^ *//')"
    for nic in /sys/class/net/*; do
        echo "network: ${nic##*/} $(cat "$nic/address")"
    done
} > "$dir/$host.tmp"
# Renamed when complete, so a reader waiting for *.data never sees half a file.
mv "$dir/$host.tmp" "$dir/$host.data"
