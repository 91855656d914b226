#!/bin/sh
# Runs a command here with the stand-ins for the Windows pieces Mono lacks (build them first with
# stubs/build.sh): e.g. stubs/run.sh mono prog.exe args..., or stubs/run.sh mono-service ...
# Settings the caller already exported are kept. STATE_DIR (default: a new folder under /tmp) holds
# the registry, event log, stand-in records and ipblocking state of the run.
S=$(cd "$(dirname "$0")" && pwd)
: "${STATE_DIR:=$(mktemp -d /tmp/erc-run.XXXXXX)}"
export MONO_CONFIG="${MONO_CONFIG:-$S/out/mono-config}"
export MONO_IOMAP="${MONO_IOMAP:-all}"
# Mono's thread pool starts with one worker a CPU and is slow to add one while its workers wait
# (WCF's receive loop, a blocking pipe read): an HttpWebRequest, whose scheduler waits for a pool task
# while holding its lock, then stalls for minutes on a two-CPU machine.
export MONO_THREADS_PER_CPU="${MONO_THREADS_PER_CPU:-8}"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$STATE_DIR/registry}"
export MONO_EVENTLOG_TYPE="${MONO_EVENTLOG_TYPE:-local:$STATE_DIR/eventlog}"
export STUB_RECORD_DIR="${STUB_RECORD_DIR:-$STATE_DIR}"
export IPBLOCKING_STATE_FILE="${IPBLOCKING_STATE_FILE:-$STATE_DIR/ipblocking-state.txt}"
export MONO_PATH="${MONO_PATH:+$MONO_PATH:}$S/out/managed"
export XDG_CONFIG_HOME="${XDG_CONFIG_HOME:-$STATE_DIR/config}"
export PATH="$S/bin:$PATH"
mkdir -p "$MONO_REGISTRY_PATH" "$STUB_RECORD_DIR"
exec "$@"
