#!/usr/bin/env bash
# Runs Print1 against the stand-ins that take Windows' and the embosser's place under Mono on Linux:
# libwinspool.Drv.so (winspool.c, the spooler), the printer's port key in Mono's registry files, and
# StandInPrinter (Printer/, the network PJL embosser).
#   stand-in.sh test    builds everything and runs the tests
#   stand-in.sh start   builds everything, starts the stand-in printer, then Print1; the printer stops
#                       when Print1's window closes. Its card is kept in stubs/bin/card.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
bin=$top/stubs/bin
mode=${1:-start}

# the one place the stand-in printer's name and address are set
export PRINT1_PRINTER=${PRINT1_PRINTER:-Embosser}
export PRINT1_PRINTER_HOST=127.0.0.1
if [ "$mode" = test ]; then default_port=9101; else default_port=9100; fi
export PRINT1_PRINTER_PORT=${PRINT1_PRINTER_PORT:-$default_port}

export MONO_REGISTRY_PATH=$bin/registry MONO_IOMAP=all
export LD_LIBRARY_PATH=$bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
key="$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/control/print/monitors/standard tcp/ip port/ports/ip_$PRINT1_PRINTER_HOST"
mkdir -p "$key"
printf '<values>\n<value name="hostname"\ntype="string">%s</value>\n<value name="portnumber"\ntype="int">%s</value>\n</values>\n' \
    "$PRINT1_PRINTER_HOST" "$PRINT1_PRINTER_PORT" > "$key/values.xml"
gcc -shared -fPIC -O2 -o "$bin/libwinspool.Drv.so" "$top/stubs/winspool.c"

if [ "$mode" = test ]; then
    dotnet build "$top/tests/Print1.Tests" -nologo -v q
    # the tests get a home of their own, so Mono's dialogs start with no settings that an earlier run or the user left
    rm -rf "$bin/home" && mkdir "$bin/home"
    DOTNET_CLI_HOME=${DOTNET_CLI_HOME:-$HOME} HOME=$bin/home exec dotnet test "$top/tests/Print1.Tests" --no-build
fi
dotnet build "$top/src" -nologo -v q
dotnet build "$top/stubs/Printer" -nologo -v q
mono "$top/stubs/Printer/bin/Debug/net48/StandInPrinter.exe" "$PRINT1_PRINTER_PORT" "$bin/card" &
printer=$!
trap 'kill $printer' EXIT
sleep 1
mono "$top/src/bin/Debug/net48/Print1.exe"
