#!/usr/bin/env bash
# Stand-in environment for EskiSistemKoprusu (idempotent): installs missing system packages, builds the stubs, and
# creates and starts, when not running, a private PostgreSQL cluster, a private Kerberos KDC and stubs/Sunucular
# (SQL Server, SQL Browser and USS stand-ins), all under .ortam/; lays out the old application folder and settings.ini;
# loads the seed data when the databases are new. stubs/kopru.sh runs the program inside this environment.
set -euo pipefail
kok="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
ortam="$kok/.ortam"
. "$kok/stubs/ortam-degiskenleri.sh"
mkdir -p "$ortam"

paketler=(mono-complete postgresql krb5-kdc krb5-admin-server krb5-user openssl)
eksik=(); for p in "${paketler[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || eksik+=("$p"); done
if [ ${#eksik[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${eksik[@]}" >/dev/null
fi

# Builds: the program and its stand-in libraries, and the servers.
dotnet build "$kok/src/EskiSistemKoprusu.csproj" -nologo -v q >/dev/null
# The servers are built aside and replace the running ones only when the build changed them.
dotnet build "$kok/stubs/Sunucular/Sunucular.csproj" -nologo -v q -o "$ortam/sunucular-derleme" >/dev/null
if ! diff -rq "$ortam/sunucular-derleme" "$ortam/sunucular" >/dev/null 2>&1; then
  pkill -f "$ortam/sunucular/Sunucular.dll" 2>/dev/null && sleep 0.5 || true
  rm -rf "$ortam/sunucular" && cp -r "$ortam/sunucular-derleme" "$ortam/sunucular"
fi

# PostgreSQL: a private cluster owned by a non-root user (postgres refuses root), reached by its socket in .ortam/pg.
id ortam >/dev/null 2>&1 || useradd -r -M -s /usr/sbin/nologin ortam
pgbin=/usr/lib/postgresql/15/bin
if [ ! -f "$ortam/pg/data/PG_VERSION" ]; then
  mkdir -p "$ortam/pg" && chown ortam "$ortam/pg"
  runuser -u ortam -- "$pgbin/initdb" -D "$ortam/pg/data" -U ortam --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
  rm -f "$ortam/veri-gunu"
fi
if ! runuser -u ortam -- "$pgbin/pg_ctl" -D "$ortam/pg/data" status >/dev/null 2>&1; then
  runuser -u ortam -- "$pgbin/pg_ctl" -D "$ortam/pg/data" -w -l "$ortam/pg/log" \
    -o "-p $ORTAM_PG_PORT -k $ortam/pg -c listen_addresses=''" start >/dev/null
fi

# Kerberos: realm AHBS.TEST, KDC on 127.0.0.1:8888, the client's keytab, the SQL Server service principals.
k="$ortam/krb5"; mkdir -p "$k"
cat > "$k/kdc.conf" <<KDC
[kdcdefaults]
    kdc_ports = 8888
    kdc_tcp_ports = 8888
[realms]
    AHBS.TEST = {
        database_name = $k/principal
        key_stash_file = $k/stash
        acl_file = $k/kadm5.acl
        supported_enctypes = aes256-cts-hmac-sha1-96:normal
    }
KDC
if [ ! -f "$k/principal" ]; then
  kdb5_util -r AHBS.TEST create -s -P "$(head -c 24 /dev/urandom | base64)" >/dev/null
  kadmin.local -q "addprinc -randkey yonetici" >/dev/null 2>&1
  kadmin.local -q "ktadd -k $k/istemci.keytab yonetici" >/dev/null 2>&1
  for h in localhost 127.0.0.1 "$(hostname)" HASTAKABUL hastakabul; do
    for s in "" :1433 :sqlexpress :SQLEXPRESS; do kadmin.local -q "addprinc -randkey MSSQLSvc/$h$s" >/dev/null 2>&1; done
  done
fi
if ! pgrep -f "krb5kdc.*$k" >/dev/null; then krb5kdc -P "$k/kdc.pid" -n -r AHBS.TEST >"$k/kdc.log" 2>&1 & fi

# USS: a CA and a server certificate for ussservis.saglik.gov.tr (SAN DNS) with its PFX for stubs/Sunucular ($USS_PFX),
# made once under .ortam/uss/; the CA is trusted for Mono as $XDG_CONFIG_HOME/.mono/new-certs/Trust/<subject hash>.0.
u="$ortam/uss"; mkdir -p "$u"
if [ ! -f "$USS_PFX" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=EskiSistemKoprusu USS Test CA" -keyout "$u/ca.key" \
    -out "$u/ca.pem" -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=ussservis.saglik.gov.tr" -keyout "$u/sunucu.key" -out "$u/sunucu.csr" 2>/dev/null
  printf 'subjectAltName=DNS:ussservis.saglik.gov.tr\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' > "$u/sunucu.ext"
  openssl x509 -req -in "$u/sunucu.csr" -CA "$u/ca.pem" -CAkey "$u/ca.key" -CAcreateserial -days 3650 -sha256 \
    -extfile "$u/sunucu.ext" -out "$u/sunucu.pem" 2>/dev/null
  openssl pkcs12 -export -inkey "$u/sunucu.key" -in "$u/sunucu.pem" -out "$USS_PFX" -passout "pass:$USS_PFX_SIFRE"
fi
mkdir -p "$XDG_CONFIG_HOME/.mono/new-certs/Trust"
cp "$u/ca.pem" "$XDG_CONFIG_HOME/.mono/new-certs/Trust/$(openssl x509 -hash -noout -in "$u/ca.pem").0"

# The old application's folder with settings.ini beside the app-* folders; its libraries are the stand-ins
# stubs/HastaKabulLibrary and stubs/MELIS, with the HastaKabul API assembly they ship with.
uygulama="$XDG_DATA_HOME/SBAhbsHastaKabulSistemi/app-1.0.0"
mkdir -p "$uygulama" "$XDG_CONFIG_HOME"
dotnet build "$kok/stubs/HastaKabulLibrary/HastaKabulLibrary.csproj" -nologo -v q -o "$ortam/eski-derleme" >/dev/null
for d in HastaKabulLibrary MELIS; do cp "$ortam/eski-derleme/$d.dll" "$uygulama/"; done
cp "$kok/src/bin/Debug/net48/HastaKabulAPI.dll" "$uygulama/"
printf 'Data Source=.\\SQLEXPRESS\n' > "$XDG_DATA_HOME/SBAhbsHastaKabulSistemi/settings.ini"

# Seed data: its dates are relative to the load day, so it is loaded again on a new day (or with ORTAM_VERI_YUKLE=1).
if [ "$(cat "$ortam/veri-gunu" 2>/dev/null)" != "$(date +%F)" ] || [ "${ORTAM_VERI_YUKLE:-}" = 1 ]; then
  dotnet "$ortam/sunucular/Sunucular.dll" --veri-yukle "$kok/stubs/veri" >"$ortam/veri-yukle.log"
  date +%F > "$ortam/veri-gunu"
fi

# The servers: SQL Server on 127.0.0.1:1433, SQL Browser on UDP 1434, the USS proxy on 127.0.0.1:$USS_VEKIL_PORT.
if ! { exec 3<>/dev/tcp/127.0.0.1/1433; } 2>/dev/null; then
  setsid nohup dotnet "$ortam/sunucular/Sunucular.dll" >"$ortam/sunucular.log" 2>&1 < /dev/null &
  for i in $(seq 1 100); do grep -q SUNUCULAR_HAZIR "$ortam/sunucular.log" 2>/dev/null && break; sleep 0.2; done
  grep -q SUNUCULAR_HAZIR "$ortam/sunucular.log" || { cat "$ortam/sunucular.log" >&2; exit 1; }
fi
exec 3>&- 2>/dev/null || true
