#!/usr/bin/env bash
# Points www.obvevo.com at this machine and starts the site stand-in (stubs/Sitio) there on HTTPS:
# a hosts entry, a self-signed certificate for that name trusted by the system and Mono, a copy of
# the data file that also lists this machine's disk serial, and cups-pdf as the default printer.
set -e
aqui=$(cd "$(dirname "$0")" && pwd)
estado=/var/tmp/obvevo-sitio
mkdir -p $estado
grep -q ' www.obvevo.com' /etc/hosts || echo '127.0.0.1 www.obvevo.com' >> /etc/hosts
if [ ! -f $estado/sitio.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=www.obvevo.com \
    -addext subjectAltName=DNS:www.obvevo.com -addext basicConstraints=critical,CA:TRUE \
    -keyout $estado/sitio.key -out $estado/sitio.crt 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey $estado/sitio.key -in $estado/sitio.crt -out $estado/sitio.pfx
  cp $estado/sitio.crt /usr/local/share/ca-certificates/obvevo-sitio.crt
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
serial=$(stat -f -c %i / | tr a-f A-F)
sed "s/\"equipos\": {/\"equipos\": { \"$serial\": \"demo\",/" $aqui/Sitio/datos.json > $estado/datos.json

pgrep -x cupsd >/dev/null || cupsd
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF

# The update feed: a release 1.0.1 of the program, newer than the one that tests say is installed.
feed=$aqui/Sitio/wwwroot/sistema/descargas/obvevo-v2
mkdir -p $feed $estado/paquete/lib
printf '<?xml version="1.0"?><package><metadata><id>ObveVo</id><version>1.0.1</version><authors>ObveVo</authors><description>ObveVo</description><mainExe>ObveVo.exe</mainExe></metadata></package>' > $estado/paquete/ObveVo.nuspec
rm -f $feed/ObveVo-1.0.1-full.nupkg; (cd $estado/paquete && zip -qr $feed/ObveVo-1.0.1-full.nupkg .)
for canal in win linux osx; do
  echo "{\"Assets\":[{\"PackageId\":\"ObveVo\",\"Version\":\"1.0.1\",\"Type\":\"Full\",\"FileName\":\"ObveVo-1.0.1-full.nupkg\",\"SHA1\":\"$(sha1sum < $feed/ObveVo-1.0.1-full.nupkg | cut -c1-40 | tr a-f A-F)\",\"SHA256\":\"$(sha256sum < $feed/ObveVo-1.0.1-full.nupkg | cut -c1-64 | tr a-f A-F)\",\"Size\":$(stat -c %s $feed/ObveVo-1.0.1-full.nupkg)}]}" > $feed/releases.$canal.json
done

while pkill -f "$estado/bin/Sitio.dll"; do sleep 1; done
dotnet build -v q -nologo "$aqui/Sitio/Sitio.csproj" -o $estado/bin >/dev/null
(cd $aqui/Sitio && OBVEVO_SITIO_DATOS=$estado/datos.json Kestrel__Certificates__Default__Path=$estado/sitio.pfx \
  nohup dotnet $estado/bin/Sitio.dll --urls https://127.0.0.1:443 > $estado/sitio.log 2>&1 &)
for i in $(seq 60); do curl -sf https://www.obvevo.com/sistema/indexinh-nueva.php >/dev/null && exit 0; sleep 1; done
echo "el sitio de prueba no responde" >&2; cat $estado/sitio.log >&2; exit 1
