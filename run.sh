#!/usr/bin/env bash
# Builds and runs the cradle service, its stand-ins and its tests under Mono (see README.md).
#   bash run.sh test [xunit options]      build everything and run the tests
#   bash run.sh start [keyId=PIN[/newPIN]..]  the program, with the stand-in dKey service and display
#   bash run.sh cradle [keyId:SYSTEM|none|nopower] [PORT]   plug in a stand-in cradle; Ctrl-C unplugs it
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/run
PROGRAM_DIR=$ROOT/src/bin/Debug/net48
STUBS=$ROOT/stubs/bin/Debug/net48/Stubs.exe
export MONO_REGISTRY_PATH=$RUN/registry

build() {
    dotnet build tests/Tests.csproj -nologo -v q
    mkdir -p "$RUN"
    gcc -shared -fPIC -O2 -o "$RUN/modemlines.so" stubs/modemlines.c -ldl
}

case "${1:-}" in
    test)
        build
        runner=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
        export MONO_REGISTRY_PATH=$RUN/test-registry
        cd tests/bin/Debug/net48
        set +e
        LD_PRELOAD=$RUN/modemlines.so mono "$runner" Tests.dll -parallel none "${@:2}" | tee "$RUN/test.out"
        status=${PIPESTATUS[0]}
        summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$RUN/test.out" | tail -n 1)
        total=$(echo "$summary" | sed 's/Total: \([0-9]*\).*/\1/')
        failed=$(echo "$summary" | sed 's/.*Errors: \([0-9]*\), Failed: \([0-9]*\)/\1 + \2/')
        failed=$((${failed:-1}))
        echo "$((${total:-0} - failed)) passed, $failed failed"
        exit "$status"
        ;;
    start)
        build
        shift
        [ -f "$RUN/keys.csv" ] || cp stubs/keys.csv "$RUN/keys.csv"
        trap 'kill $(jobs -p) 2>/dev/null' EXIT
        mono "$STUBS" service "$RUN/keys.csv" "$(cut -d: -f2 src/pod.conf)" &
        mono "$STUBS" display "$PROGRAM_DIR" "${@:-10123=1234}" &
        cd "$PROGRAM_DIR"
        LD_PRELOAD=$RUN/modemlines.so mono DisplayKeyCradle.exe
        ;;
    cradle)
        mono "$STUBS" cradle "${3:-$RUN/ttyCradle0}" "${2:-none}"
        ;;
    *)
        sed -n '2,5p' "$0"
        exit 2
        ;;
esac
