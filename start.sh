#!/usr/bin/env bash
# Starts the site on 127.0.0.1:PORT until it is stopped, then stops all it started:
#   nginx in front of fastcgi-mono-server4 (the pages, run from / with MONO_IOMAP=all),
#   fcgiwrap running stubs/tiffpilot.cgi at /tiffpilot.exe, and the SQL Server stand-in
#   stubs/tds_server.py on the port of ts_cstring in the site's web.config (1433 when it names none).
# Usage: ./start.sh PORT [SITE]   SITE: a copy of site/ with a web.config of its own.
set -eu
root=$(cd "$(dirname "$0")" && pwd)
port=${1:?usage: start.sh PORT [SITE]}
site=$(cd "${2:-$root/site}" && pwd)
run=$(mktemp -d)
free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
mono_port=$(free_port)
cgi_port=$(free_port)
db_port=$(sed -n 's/.*Server=127\.0\.0\.1,\([0-9]*\).*/\1/p' "$site/web.config" | head -n 1)
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM

# SolraTro.SetZonedImage writes c:/temp/y.tif, relative to the web server's current directory /
mkdir -p "/c:/temp" "$site/temp"
# The session folders under temp/ belong to sessions that ended with the last run; a folder whose
# name ends in a backslash (left by TIFFServerRender under Mono) stops Mono's watcher of the site.
find "$site/temp" -mindepth 1 -maxdepth 1 -type d -exec rm -rf {} +
python3 "$root/stubs/tds_server.py" "${db_port:-1433}" "$site/App_Data/tiffserver_docs.db" "$site/App_Data/tiffserver_docs_table.sql" &
fcgiwrap -s "tcp:127.0.0.1:$cgi_port" &
(cd / && MONO_IOMAP=all LD_LIBRARY_PATH="$site/bin" exec fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$mono_port) &
cat > "$run/nginx.conf" <<EOF
$([ "$(id -u)" = 0 ] && echo 'user root;')
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events { worker_connections 256; }
http {
    access_log off;
    client_max_body_size 100m;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    fastcgi_read_timeout 300s;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location = /tiffpilot.exe {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME $root/stubs/tiffpilot.cgi;
            fastcgi_pass 127.0.0.1:$cgi_port;
        }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$mono_port;
        }
    }
}
EOF
nginx -p "$run" -c "$run/nginx.conf" -e "$run/error.log" -g 'daemon off;' &
wait
