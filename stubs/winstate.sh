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
# the payload programs) map the Windows DLLs to the native stand-in through MONO_CONFIG: Mono's
# own config plus those maps, and the stand-in built for this state folder.
if [ ! -e "$WINSTATE/libwinstub.so" ]; then
  lib="$WINSTATE/libwinstub.so"
  mkdir -p "$WINSTATE" && gcc -shared -fPIC -O2 -o "$lib" "$stubs/native/winstub.c"
  { sed "s#</configuration>##" /etc/mono/config
    for dll in advapi32 fwpuclnt dnsapi; do echo "<dllmap dll=\"$dll.dll\" target=\"$lib\" os=\"!windows\" />"; done
    echo "<dllmap dll=\"i:kernel32.dll\" os=\"!windows\">"
    for fn in OpenProcess QueryFullProcessImageName CloseHandle GetNamedPipeServerProcessId; do
      echo "<dllentry dll=\"$lib\" name=\"$fn\" target=\"$fn$([ $fn = QueryFullProcessImageName ] && echo W)\" />"; done
    echo "</dllmap></configuration>"; } > "$WINSTATE/mono.config"
fi
export MONO_CONFIG="$WINSTATE/mono.config"
