# Starts what the program needs beside it, on 127.0.0.1, and stops it when the calling shell exits:
#  - azurite (blob storage; the npm package, installed into .tools/ on first use), port 10000;
#  - the API stand-in (stubs/ApiServer) with its seed file, at the port that Config.json names (5080).
# Use: source stubs/services.sh; start_services [seed.json]      (from the repository root)

start_services() {
    local root seed
    root="$(pwd)"
    seed="${1:-$root/stubs/ApiServer/seed.json}"
    if [ ! -x "$root/.tools/node_modules/.bin/azurite-blob" ]; then
        npm install --no-save --no-audit --no-fund --loglevel=error --prefix "$root/.tools" azurite@3.37.0 >/dev/null
    fi
    dotnet build "$root/stubs/ApiServer/LannoDor.ApiServer.csproj" -nologo -v q -clp:ErrorsOnly -o "$root/stubs/ApiServer/bin/serve" >/dev/null

    SERVICES_DATA="$(mktemp -d)"
    trap stop_services EXIT
    # One already listening on a port (started earlier by hand) is used as it is.
    if (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; then
        echo "azurite: 127.0.0.1:10000 is already listening; using it" >&2
    else
        "$root/.tools/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 \
            --location "$SERVICES_DATA" --skipApiVersionCheck --silent >"$SERVICES_DATA/azurite.log" 2>&1 &
        AZURITE_PID=$!
    fi
    if (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; then
        echo "API stand-in: 127.0.0.1:5080 is already listening; using it" >&2
    else
        dotnet "$root/stubs/ApiServer/bin/serve/LannoDor.ApiServer.dll" --seed "$seed" >"$SERVICES_DATA/api.log" 2>&1 &
        API_PID=$!
    fi

    local i
    for i in $(seq 1 60); do
        if (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; then
            return 0
        fi
        sleep 0.5
    done
    echo "azurite or the API stand-in did not start:" >&2
    cat "$SERVICES_DATA"/*.log >&2
    return 1
}

stop_services() {
    [ -n "${API_PID:-}" ] && kill "$API_PID" 2>/dev/null || true
    [ -n "${AZURITE_PID:-}" ] && kill "$AZURITE_PID" 2>/dev/null || true
    wait 2>/dev/null || true
    [ -n "${SERVICES_DATA:-}" ] && rm -rf "$SERVICES_DATA"
    API_PID=; AZURITE_PID=
}
