#!/bin/sh
# Stand-in for IIS, which these machines lack: serves <owa folder> at /owa on 127.0.0.1:<port> with Mono's ASP.NET
# host, fastcgi-mono-server4 (on 127.0.0.1:<port + 1>), behind Debian's nginx, until stopped; then stops both.
owa=$(realpath "$1")
port=$2
tmp=$(mktemp -d)
cat > "$tmp/nginx.conf" <<CONF
daemon off;
pid $tmp/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  client_body_temp_path $tmp;
  server {
    listen 127.0.0.1:$port;
    location /owa/ {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME $owa\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$((port + 1));
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/owa:"$owa/" /socket=tcp:127.0.0.1:$((port + 1)) &
mono=$!
nginx -c "$tmp/nginx.conf" -p "$tmp" &
nginx=$!
trap 'kill $mono $nginx; wait; rm -rf "$tmp"' INT TERM
wait
