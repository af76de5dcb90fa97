#!/usr/bin/env bash
# Builds if needed, prepares the membership database and the API user, and serves the site through
# fastcgi-mono-server4 behind nginx: https://127.0.0.1:8443 and http://127.0.0.1:8080.
# Usage: bash start.sh         start (stops a previous run of this script first)
#        bash start.sh stop    stop what this script started
# Settings (environment): API_USER (admin), API_PASSWORD (Integration1!), HTTPS_PORT (8443),
# HTTP_PORT (8080), FASTCGI_PORT (9000), SITE_DIR (./site), RUN_DIR (./.run).
set -euo pipefail

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
SITE="$(cd "${SITE_DIR:-$ROOT/site}" && pwd)"
RUN="${RUN_DIR:-$ROOT/.run}"
HTTPS_PORT="${HTTPS_PORT:-8443}"
HTTP_PORT="${HTTP_PORT:-8080}"
FASTCGI_PORT="${FASTCGI_PORT:-9000}"
export API_USER="${API_USER:-admin}"
export API_PASSWORD="${API_PASSWORD:-Integration1!}"
mkdir -p "$RUN"
RUN="$(cd "$RUN" && pwd)"

# Stops the process whose pid is in a file, if it is still the program named (the pid may have been reused).
stop_pid_file() {
    local file="$1" program="$2" pid
    [ -f "$file" ] || return 0
    pid="$(cat "$file")"
    if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null && tr '\0' ' ' < "/proc/$pid/cmdline" | grep -q "$program"; then
        kill "$pid"
        for _ in $(seq 50); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 0.2
        done
        if kill -0 "$pid" 2>/dev/null; then
            kill -9 "$pid"
        fi
    fi
    rm -f "$file"
}

stop() {
    stop_pid_file "$RUN/nginx.pid" nginx
    stop_pid_file "$RUN/fastcgi.pid" fastcgi-mono-server4
}

# True when a project's output is missing or older than one of its sources.
stale() {
    local output="$1"; shift
    [ ! -f "$output" ] && return 0
    [ -n "$(find "$@" \( -name '*.cs' -o -name '*.csproj' -o -name '*.xsd' \) -not -path '*/obj/*' -newer "$output" -print -quit)" ]
}

if [ "${1:-}" = "stop" ]; then
    stop
    echo "Stopped."
    exit 0
fi
stop

# 1. Build.
if stale "$SITE/bin/EPiServer.Integration.dll" "$ROOT/src" \
    || stale "$SITE/bin/Microsoft.Owin.dll" "$ROOT/stubs/Owin" \
    || stale "$SITE/bin/Platform.Stubs.dll" "$ROOT/stubs/Platform"; then
    dotnet build "$ROOT/Backend.sln"
fi

# 2. Membership database (the provider does not create its tables) and the API user, created with
#    the site's own web.config so the password hash is keyed with the same machineKey.
sqlite3 "$SITE/App_Data/Membership.db" < "$SITE/App_Data/Membership.sql"
if [ ! -f "$RUN/CreateUser.exe" ] || [ "$ROOT/tools/CreateUser/CreateUser.cs" -nt "$RUN/CreateUser.exe" ]; then
    mcs -nologo -r:System.Web -r:System.Web.ApplicationServices -out:"$RUN/CreateUser.exe" "$ROOT/tools/CreateUser/CreateUser.cs"
fi
cp "$SITE/web.config" "$RUN/CreateUser.exe.config"
mono "$RUN/CreateUser.exe" "$SITE/App_Data"

# 3. Self-signed certificate for the HTTPS listener.
if [ ! -f "$RUN/cert.pem" ] || [ ! -f "$RUN/key.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=127.0.0.1" \
        -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
        -keyout "$RUN/key.pem" -out "$RUN/cert.pem" 2>/dev/null
fi

# 4. nginx configuration with its own pid, log and temp paths.
mkdir -p "$RUN/nginx-temp"
location="location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO \"\";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }"
cat > "$RUN/nginx.conf" <<EOF
daemon off;
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/nginx-temp/body;
    fastcgi_temp_path $RUN/nginx-temp/fastcgi;
    proxy_temp_path $RUN/nginx-temp/proxy;
    uwsgi_temp_path $RUN/nginx-temp/uwsgi;
    scgi_temp_path $RUN/nginx-temp/scgi;
    client_max_body_size 512m;
    fastcgi_read_timeout 600s;
    server {
        listen 127.0.0.1:$HTTPS_PORT ssl;
        ssl_certificate $RUN/cert.pem;
        ssl_certificate_key $RUN/key.pem;
        root $SITE;
        $location
    }
    server {
        listen 127.0.0.1:$HTTP_PORT;
        root $SITE;
        $location
    }
}
EOF

# 5. Start both in the background and wait for the site to answer.
cd "$SITE"
MONO_IOMAP=all nohup fastcgi-mono-server4 "/applications=/:$SITE/" "/socket=tcp:127.0.0.1:$FASTCGI_PORT" \
    > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nohup nginx -e "$RUN/nginx-error.log" -c "$RUN/nginx.conf" > "$RUN/nginx.log" 2>&1 &

url="https://127.0.0.1:$HTTPS_PORT/episerverapi/version"
for _ in $(seq 120); do
    if [ "$(curl -sk -o /dev/null -w '%{http_code}' "$url")" = "200" ]; then
        echo "Site is up: https://127.0.0.1:$HTTPS_PORT/ (plain HTTP on http://127.0.0.1:$HTTP_PORT/), API user '$API_USER'."
        echo "Stop it with: bash start.sh stop"
        exit 0
    fi
    sleep 1
done

echo "The site did not answer $url within 120 s." >&2
for log in "$RUN/fastcgi.log" "$RUN/nginx-error.log" "$SITE/App_Data/Site.log"; do
    [ -f "$log" ] && { echo "== $log" >&2; tail -n 50 "$log" >&2; }
done
stop
exit 1
