#!/usr/bin/env bash
# Starts the whole FileHoster service from a clean clone: builds it, lays out the site in out/site
# with the SQL Server stand-in switched on, puts the configs in place (kept if already there),
# starts PostgreSQL and migrates it with DbManager, starts the Vault stand-in, then hosts the site
# in fastcgi-mono-server4 behind nginx on http://127.0.0.1:PORT/ (default 8080).
# Stop it with: kill $(cat out/run/*.pid)
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${1:-8080} fastcgi_port=${FASTCGI_PORT:-9000}
run=$root/out/run site=$root/out/site
configs="/usr/share/Quatevio FileHoster/Configs"
connection="Host=127.0.0.1;Port=5433;Database=filehoster;Username=postgres"
export MONO_IOMAP=all VAULT_TOKEN=dev-only-token
cd "$root"

dotnet build FileHoster.slnx -nologo -v q
rm -rf "$site" "$root/out/dbmanager" && mkdir -p "$site/bin" "$root/out/dbmanager" "$run"
cp FileHoster/Global.asax FileHoster/Web.config "$site"/
cp FileHoster/bin/Debug/net48/*.dll "$site/bin"/
stubs/SqlServerStandIn/use-stand-in.sh "$site/bin" "$site/Web.config"

mkdir -p "$configs"
cp -n FileHoster/Configs/* "$configs"/
sed -i "s#<connectionString>Server=localhost;Database=FileHoster;Integrated Security=True</connectionString>#<connectionString>$connection</connectionString>#" "$configs/_global.xml"

scripts/start-postgres.sh
cp Quatevio.FileHoster.DbManager/bin/Debug/net48/* "$root/out/dbmanager"/
stubs/SqlServerStandIn/use-stand-in.sh "$root/out/dbmanager" "$root/out/dbmanager/Quatevio.FileHoster.DbManager.exe.config"
mono "$root/out/dbmanager/Quatevio.FileHoster.DbManager.exe" -op=update -cm=MsSql "-cs=$connection"

start() { # name command...: runs it in the background, its pid in out/run/name.pid
  local name=$1; shift
  nohup "$@" > "$run/$name.log" 2>&1 &
  echo $! > "$run/$name.pid"
}
start vault mono stubs/VaultStandIn/bin/Debug/net48/VaultStandIn.exe http://127.0.0.1:8200/ stubs/VaultStandIn/vault-keys.xml
# The host's own AppDomain must find log4net too: the request's log4net context travels back to it.
MONO_PATH="$site/bin" start fastcgi fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fastcgi_port

mkdir -p "$run/nginx"
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
  access_log $run/nginx/access.log;
  client_body_temp_path $run/nginx/body;
  fastcgi_temp_path $run/nginx/fastcgi;
  proxy_temp_path $run/nginx/proxy;
  uwsgi_temp_path $run/nginx/uwsgi;
  scgi_temp_path $run/nginx/scgi;
  client_max_body_size 100m;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fastcgi_port;
    }
  }
}
CONF
start nginx nginx -c "$run/nginx.conf"

for i in $(seq 60); do
  curl -sf "http://127.0.0.1:$port/api/System/Index" > /dev/null && break
  sleep 2
done
echo "FileHoster: http://127.0.0.1:$port/api/System/Index"
