#!/bin/sh
# Checks that the Win32 stand-in exports every function the C# code imports with [DllImport].
# Usage: stubs/win32/check_exports.sh [folder holding the built *.dll.so, default: the Debug build's]
root=$(cd "$(dirname "$0")/../.." && pwd)
libraries=${1:-$root/src/obj/Debug/net10.0-windows10.0.22621.0/win32}
missing=0
for import in $(find "$root/src" -name '*.cs' -exec perl -0777 -ne '
    while (/\[(?:[\w.]+\.)?DllImport\(\s*"([^"]+)"([^\]]*)\]\s*(?:\[[^\]]*\]\s*)*[^;(]*?\bextern\s+\S+\s+(\w+)\s*\(/g) {
        my ($library, $arguments, $name) = (lc $1, $2, $3);
        $name = $1 if $arguments =~ /EntryPoint\s*=\s*"(\w+)"/;
        $library .= ".dll" unless $library =~ /\.dll$/;
        print "$library:$name\n";
    }' {} + | sort -u); do
    library=${import%%:*}
    name=${import#*:}
    if nm -D --defined-only "$libraries/$library.so" 2>/dev/null | awk '{print $3}' | grep -qx "$name"; then
        echo "ok      $library $name"
    else
        echo "MISSING $library $name"
        missing=1
    fi
done
exit $missing
