#!/usr/bin/env bash
# Stand-in for the product's Windows installer -- not the real installer.
# Run it from the folder where ObmeNo will be started. DirectoryManager's Windows paths
# (ProgramFilesX86 + "\ObmeNo 360 Guard\...") are relative names with literal backslashes
# here, so each installed folder is ONE folder in the working directory:
#   \ObmeNo 360 Guard\360Guard\          ObmeNo's build output + launcher ObmeNo360Guard.exe, and the
#                                        RMM installer (stubs/RMM/obmeno-rmm-agent-v2.6.2-windows-amd64.exe)
#   \ObmeNo 360 Guard\360Guard\Updater\  QuareBex's build output + launcher TaltedexUpdate.exe
#   \ObmeNo 360 Guard\XDR\               (with --xdr) empty agent-auth.exe and manage_agents.exe, and the
#                                        agent's ossec.conf (the name "\ObmeNo 360 Guard\XDR\ossec.conf")
# Usage: stubs/install-layout.sh [--xdr]   (build both projects first)
set -euo pipefail

root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
xdr=0
for a in "$@"; do
  case "$a" in
    --xdr) xdr=1 ;;
    *) echo "usage: $0 [--xdr]" >&2; exit 1 ;;
  esac
done

# install_build SRC_BUILD_DIR DEST_FOLDER APPHOST NEW_NAME
install_build() {
  local src="$root/$1" dest="$2"
  if [[ ! -f $src/$3 ]]; then
    echo "install-layout: $src/$3 not found; build the project first" >&2
    exit 1
  fi
  mkdir -p -- "$dest"
  cp -a -- "$src/." "$dest/"
  # NEW_NAME is a launcher that starts the program from this folder, as Windows resolves
  # "\ObmeNo 360 Guard\..." from the drive root wherever the program was started.
  printf '#!/usr/bin/env bash\ncd %q && exec -a %q %q "$@"\n' "$PWD" "$4" "$PWD/$dest/$3" > "$dest/$4"
  chmod +x -- "$dest/$4"
  echo "installed $1 -> $PWD/$dest ($4)"
}

install_build ObmeNo/src/bin/Debug/net10.0 '\ObmeNo 360 Guard\360Guard\' ObmeNo ObmeNo360Guard.exe
install_build QuareBex/src/bin/Debug/net10.0 '\ObmeNo 360 Guard\360Guard\Updater\' QuareBex TaltedexUpdate.exe

ln -sf -- "$root/stubs/RMM/obmeno-rmm-agent-v2.6.2-windows-amd64.exe" '\ObmeNo 360 Guard\360Guard\'

if ((xdr)); then
  xdrdir='\ObmeNo 360 Guard\XDR\'
  mkdir -p -- "$xdrdir"
  : > "$xdrdir/agent-auth.exe"
  : > "$xdrdir/manage_agents.exe"
  printf '<ossec_config>\n  <client>\n    <server><address>127.0.0.1</address></server>\n  </client>\n</ossec_config>\n' > "${xdrdir}ossec.conf"
  echo "installed XDR agent layout -> $PWD/$xdrdir"
fi
