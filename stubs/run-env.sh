#!/bin/bash
# Prepares a run of the program against the stand-ins: stands in for the Windows host's state, the
# directory's DNS servers and the directory service.
# From the repo root, after `dotnet build`:
#   source stubs/run-env.sh          # start (again) and set this shell's environment
#   stubs/run-env.sh stop            # stop what it started (or: source stubs/run-env.sh stop)
# Settings: RUN_DIR (default /tmp/domainjoin-run, emptied at each start), DS_PORT (the directory
# service's port, 8731), COMPUTER_NAME (default: this host's name up to its first dot, upper-cased,
# so that it matches Environment.MachineName ignoring case).
# Registry: the computer name and adapter {5A1C0E27-3F4B-4C2D-9E8A-1B2C3D4E5F60} ("Ethernet",
# Index 1, DHCP DNS 127.0.0.1, which answers nothing).
# Started: dnsmasq on 127.0.0.2:53 serving corp.example.com (A 127.0.0.2 and the SRV record
# _ldap._tcp.dc._msdcs.corp.example.com -> dc1.corp.example.com:389), dnsmasq on 127.0.0.3:53 with
# the A record 127.0.0.3 only (a join through it fails: the rollback case), and the directory
# service stand-in on http://127.0.0.1:DS_PORT/ (directory d-1234567890 = corp.example.com).
REPO_ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export RUN_DIR=${RUN_DIR:-/tmp/domainjoin-run}

domainjoin_stop() {
    local pid
    for pid in "$RUN_DIR"/*.pid; do
        [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null
        rm -f "$pid"
    done
}

if [ "$1" = stop ]; then
    domainjoin_stop
    return 0 2>/dev/null || exit 0
fi

# Writes HKLM\KEY's values.xml in Mono's format (key path lower-cased): KEY then NAME TYPE VALUE...
# with TYPE string or int.
domainjoin_key() {
    local dir="$MONO_REGISTRY_PATH/LocalMachine/$(printf '%s' "$1" | tr 'A-Z\\' 'a-z/')"
    shift
    mkdir -p "$dir"
    {
        echo "<values>"
        while [ $# -ge 3 ]; do
            if [ -z "$3" ]; then printf '<value name="%s"\ntype="%s"/>\n' "$1" "$2"
            else printf '<value name="%s"\ntype="%s">%s</value>\n' "$1" "$2" "$3"; fi
            shift 3
        done
        echo "</values>"
    } > "$dir/values.xml"
}

domainjoin_stop
rm -rf "$RUN_DIR" && mkdir -p "$RUN_DIR/logs"

# 1. The registry: the computer name and one IP-enabled adapter whose DHCP DNS answers nothing.
export MONO_REGISTRY_PATH=$RUN_DIR/registry
domainjoin_key 'SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName' \
    ComputerName string "${COMPUTER_NAME:-$(hostname | cut -d. -f1 | tr a-z A-Z)}"
domainjoin_key 'SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{5A1C0E27-3F4B-4C2D-9E8A-1B2C3D4E5F60}' \
    Caption string Ethernet Index int 1 IPEnabled int 1 NetConnectionStatus int 2 \
    DhcpNameServer string 127.0.0.1 NameServer string ''

# 2. The directory's DNS servers.
domainjoin_dns() { # ADDRESS NAME, then dnsmasq options
    local address=$1 name=$2
    shift 2
    dnsmasq --conf-file=/dev/null --no-resolv --no-hosts --bind-interfaces --listen-address="$address" \
        --port=53 --local=/corp.example.com/ --pid-file="$RUN_DIR/$name.pid" "$@" \
        || echo "run-env: dnsmasq on $address did not start" >&2
}
domainjoin_dns 127.0.0.2 dnsmasq --host-record=corp.example.com,127.0.0.2 \
    --host-record=dc1.corp.example.com,127.0.0.2 --srv-host=_ldap._tcp.dc._msdcs.corp.example.com,dc1.corp.example.com,389
domainjoin_dns 127.0.0.3 dnsmasq-nosrv --host-record=corp.example.com,127.0.0.3

# 3. Credentials (fake keys; the stand-in checks no signature).
printf '[domainjoin]\naws_access_key_id = AKIAFAKEFAKEFAKEFAKE\naws_secret_access_key = fake/secret/key/of/the/run/not/a/real/one\n' \
    > "$RUN_DIR/credentials"
export AWS_SHARED_CREDENTIALS_FILE=$RUN_DIR/credentials AWS_PROFILE=domainjoin

# 4. The directory service stand-in; waits up to 10 s for its first line.
DS_PORT=${DS_PORT:-8731}
( mono "$REPO_ROOT/stubs/DirectoryService/bin/Debug/net48/DirectoryService.exe" "$DS_PORT" d-1234567890=corp.example.com \
    > "$RUN_DIR/directoryservice.log" 2>&1 & echo $! > "$RUN_DIR/directoryservice.pid" )
for _ in $(seq 50); do grep -q listening "$RUN_DIR/directoryservice.log" && break; sleep 0.2; done
grep -q listening "$RUN_DIR/directoryservice.log" || echo "run-env: directory service not listening, see $RUN_DIR/directoryservice.log" >&2

# 5. The built program talks to it.
sed -i "s#\(<add key=\"DirectoryServiceUrl\" value=\"\)[^\"]*\"#\1http://127.0.0.1:$DS_PORT/\"#" \
    "$REPO_ROOT/src/bin/Debug/net48/DomainJoin.exe.config" || echo "run-env: run dotnet build first" >&2

# 6. The Windows stand-ins for the program.
[ -f "$REPO_ROOT/stubs/winapi/bin/libnetapi32.so" ] || echo "run-env: stubs/winapi/bin/libnetapi32.so missing: run dotnet build" >&2
export LD_PRELOAD=$REPO_ROOT/stubs/winapi/bin/libnetapi32.so
export LD_LIBRARY_PATH=$REPO_ROOT/stubs/winapi/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$REPO_ROOT/stubs/bin:$PATH
export LOG_DIR=$RUN_DIR/logs
