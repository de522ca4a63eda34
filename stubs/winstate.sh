# Stand-in Windows for a run (source it: . stubs/winstate.sh [folder]). It points the programs at
# one state folder (default ./run): the Windows folders' variables, Mono's registry
# (MONO_REGISTRY_PATH), the stand-ins' state (WINSTATE), stubs/bin first on PATH and
# MONO_IOMAP=all, TMPDIR (named pipes are files there); and registers Windows' own services (BFE, MpsSvc, running) once.
run=$(mkdir -p "${1:-run}" && cd "${1:-run}" && pwd)
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export WINSTATE="$run/winstate" MONO_REGISTRY_PATH="$run/winstate/registry" MONO_IOMAP=all
export PATH="$stubs/bin:$PATH" HOME="$run/home" SystemRoot="$run/Windows" TMPDIR="$run/tmp"
export ProgramFiles="$run/Program Files" ProgramData="$run/ProgramData" LOCALAPPDATA="$run/home/AppData/Local"
mkdir -p "$TMPDIR" "$HOME/Desktop" "$ProgramFiles" "$ProgramData" "$LOCALAPPDATA" "$SystemRoot/System32"
for svc in BFE MpsSvc; do
  if [ ! -e "$WINSTATE/services/$(echo $svc | tr A-Z a-z).status" ]; then
    sc.exe create $svc binPath= '%SystemRoot%\System32\svchost.exe -k LocalServiceNoNetwork' start= auto >/dev/null
    sc.exe start $svc >/dev/null
  fi
done
# BrinoTra: 64-bit Program Files as Windows names it for every process (Mono has no folder for it).
export ProgramW6432="$ProgramFiles"
# Programs that run without their own .config beside them (the installer copied as Uninstall.exe,
# the installed programs) map the Windows DLLs to the native stand-in through MONO_CONFIG: Mono's
# own config plus those maps (each kernel32 function the stand-in has), and the stand-in built for
# this state folder. The stand-ins' own library (BouncyCastle, for the CNG stand-in and the core)
# is found through MONO_PATH, as a Windows library would be found in the system's folders.
if [ ! -e "$WINSTATE/libwinstub.so" ]; then
  lib="$WINSTATE/libwinstub.so"
  mkdir -p "$WINSTATE/lib" && gcc -shared -fPIC -O2 -o "$lib" "$stubs/native/winstub.c"
  { sed "s#</configuration>##" /etc/mono/config
    for dll in advapi32 fwpuclnt dnsapi wtsapi32 shell32 user32 iphlpapi; do echo "<dllmap dll=\"$dll.dll\" target=\"$lib\" os=\"!windows\" />"; done
    echo "<dllmap dll=\"winsqlite3.dll\" target=\"libsqlite3.so.0\" os=\"!windows\" />"
    echo "<dllmap dll=\"i:kernel32.dll\" os=\"!windows\">"
    for fn in $(nm -D --defined-only "$lib" | awk '$2 == "T" { print $3 }'); do
      echo "<dllentry dll=\"$lib\" name=\"$fn\" target=\"$fn\" />"; done
    echo "</dllmap></configuration>"; } > "$WINSTATE/mono.config"
  bc=$(find "$stubs/.." -path '*/bin/*' -name BouncyCastle.Cryptography.dll 2>/dev/null | head -n 1)
  [ -z "$bc" ] || cp "$bc" "$WINSTATE/lib/"
fi
export MONO_CONFIG="$WINSTATE/mono.config" MONO_PATH="$WINSTATE/lib"
