#!/usr/bin/env bash
# Builds the stand-ins of stubs/ into stubs/bin and lays out a service folder as a customer's machine has it:
# WelviFen.exe and ICSharpCode.SharpZipLib.dll (taken from BUILD) beside empty soft-key service files and a
# Server.exe.config whose ServerPort is PORT and whose ProxyServer is hosts.py on that port; Services/ with
# EVMETORKeyService stopped and EVMETORLicenseService running; and, in a registry kept in the folder
# (MONO_REGISTRY_PATH=FOLDER/Registry), the license service's ImagePath naming FOLDER/License/LicenseService.exe.
# Usage: stubs/layout.sh FOLDER PORT BUILD
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
svc=$(cd "$1" && pwd)
port=$2
build=$3

mkdir -p "$stubs/bin"
gcc -shared -fPIC -O2 -o "$stubs/bin/libkernel32.so" "$stubs/kernel32.c"
mcs -nologo -target:library -r:Mono.Posix -out:"$stubs/bin/System.ServiceProcess.dll" "$stubs/ServiceProcess.cs"

key="$svc/Registry/LocalMachine/system/controlset001/services/evmetorlicenseservice"
mkdir -p "$svc/Services" "$svc/License" "$key"
cp "$build/WelviFen.exe" "$build/ICSharpCode.SharpZipLib.dll" "$svc/"
touch "$svc/Server.exe" "$svc/EVMETORKeyService.exe" "$svc/Server.BLL.dll" \
      "$svc/License/LicenseService.exe" "$svc/License/ServiceConfig.exe"
echo Stopped > "$svc/Services/EVMETORKeyService"
echo Running > "$svc/Services/EVMETORLicenseService"

cat > "$svc/Server.exe.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="ServerPort" value="$port" />
    <add key="ProxyServer" value="http://127.0.0.1:$port" />
  </appSettings>
</configuration>
XML

cat > "$key/values.xml" <<XML
<values>
<value name="ImagePath" type="string">&quot;$svc/License/LicenseService.exe&quot;</value>
</values>
XML
