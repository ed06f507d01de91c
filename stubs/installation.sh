#!/usr/bin/env bash
# Stand-in installation (not a real one): lays out under $HOME, from this repository's build
# outputs, what the launcher looks for on a player's computer. Pieces not built yet are skipped.
#  - HKCU\Software\Valve\Steam SteamPath (Mono keeps HKCU in ~/.mono/registry) -> $HOME/Steam;
#  - $HOME/Steam: steam.exe (stubs/Steam) and steamapps/libraryfolders.vdf, which lists a second
#    library, $HOME/SteamLibrary, holding steamapps/appmanifest_1366540.acf and the game folder
#    steamapps/common/Dyson Sphere Program: the build output of DSPGAME.exe (the game stand-in)
#    and DSPGAME, a hard link (or copy) of mono-sgen, so that the game is seen as DSPGAME;
#  - the R2modman profile "Jarvis" under the ApplicationData folder (~/.config): winhttp.dll and
#    doorstop_config.ini, BepInEx/core (BepInEx.dll, BepInEx.Preloader.dll and their libraries),
#    BepInEx/plugins/Jarvis_DSP: JarvisDSP.dll, JarvisVoix.exe with its libraries, their Langues/,
#    manifest.json, and JarvisVoix, a hard link of mono-sgen, so that a voice started by hand as
#    "./JarvisVoix JarvisVoix.exe" is seen as JarvisVoix; BepInEx/plugins/Jarvis_Cortex:
#    JarvisCortex.dll when built (no manifest: the launcher reads its version in the DLL);
#  - HKLM\SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens (Mono keeps HKLM in $MONO_REGISTRY_PATH,
#    else /etc/mono/registry): espeak-ng's fr and en voices (not the mbrola ones, not installed), named as the synthesis stand-in names
#    them, with the LCID of their language, for the launcher's Voix window;
#  - $HOME/bin/cmd.exe (stubs/Cmd), the command interpreter that the Cortex window starts the AI
#    program through; put $HOME/bin on PATH.
# Usage (after dotnet build Jarvis.slnx):  HOME=/tmp/joueur stubs/installation.sh
set -e
depot=$(cd "$(dirname "$0")/.." && pwd)
sortie() { find "$depot" -path "$depot/tests" -prune -o -path "*/bin/Debug/net48/$1" -print | head -1; }

steam=$HOME/Steam; biblio=$HOME/SteamLibrary; jeu="$biblio/steamapps/common/Dyson Sphere Program"
profil=${XDG_CONFIG_HOME:-$HOME/.config}/r2modmanPlus-local/DysonSphereProgram/profiles/Jarvis
plugins=$profil/BepInEx/plugins/Jarvis_DSP
mono=$(readlink -f "$(command -v mono-sgen)")
mkdir -p "$HOME/.mono/registry/CurrentUser/software/valve/steam" "$steam/steamapps" "$biblio/steamapps" "$jeu" "$profil/BepInEx/core" "$plugins"

printf '<values>\n<value name="SteamPath"\ntype="string">%s</value>\n</values>\n' "$steam" \
  > "$HOME/.mono/registry/CurrentUser/software/valve/steam/values.xml"
f=$(sortie steam.exe); [ -n "$f" ] && cp "$f" "$steam/"
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n\t"1"\n\t{\n\t\t"path"\t\t"%s"\n\t\t"apps"\n\t\t{\n\t\t\t"1366540"\t\t"0"\n\t\t}\n\t}\n}\n' \
  "$steam" "$biblio" > "$steam/steamapps/libraryfolders.vdf"
printf '"AppState"\n{\n\t"appid"\t\t"1366540"\n\t"name"\t\t"Dyson Sphere Program"\n\t"installdir"\t\t"Dyson Sphere Program"\n}\n' \
  > "$biblio/steamapps/appmanifest_1366540.acf"
f=$(sortie DSPGAME.exe)
if [ -n "$f" ]; then
  cp -r "$(dirname "$f")"/. "$jeu/"
  ln -f "$mono" "$jeu/DSPGAME" 2>/dev/null || cp "$mono" "$jeu/DSPGAME"
fi

echo "stand-in of doorstop's winhttp.dll: under Mono, DSPGAME.exe does the loader's part" > "$profil/winhttp.dll"
printf '[General]\nenabled = true\ntarget_assembly = BepInEx\\core\\BepInEx.Preloader.dll\n' > "$profil/doorstop_config.ini"
for n in BepInEx.dll BepInEx.Preloader.dll 0Harmony.dll; do f=$(sortie $n); [ -n "$f" ] && cp "$f" "$profil/BepInEx/core/"; done
f=$(sortie JarvisVoix.exe)
if [ -n "$f" ]; then cp -r "$(dirname "$f")"/. "$plugins/"; ln -f "$mono" "$plugins/JarvisVoix" 2>/dev/null || cp "$mono" "$plugins/JarvisVoix"; fi
f=$(sortie JarvisDSP.dll)
if [ -n "$f" ]; then
  cp "$f" "$plugins/"; [ -d "$(dirname "$f")/Langues" ] && cp -r "$(dirname "$f")/Langues" "$plugins/"
  v=$(LC_ALL=C grep -aoP 'galmetor\.dsp\.jarvis.{1,80}?\K[0-9]+\.[0-9]+\.[0-9]+' "$f" | head -1)
  printf '{\n  "name": "Jarvis_DSP",\n  "version_number": "%s",\n  "description": "Jarvis, voice commands for Dyson Sphere Program"\n}\n' "$v" > "$plugins/manifest.json"
fi
f=$(sortie JarvisCortex.dll); [ -n "$f" ] && mkdir -p "$plugins/../Jarvis_Cortex" && cp "$f" "$plugins/../Jarvis_Cortex/"
f=$(sortie cmd.exe); [ -n "$f" ] && mkdir -p "$HOME/bin" && install -m 755 "$f" "$HOME/bin/cmd.exe"
jetons=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/speech_onecore/voices/tokens
for lg in fr:C en:9; do
  espeak-ng --voices=${lg%:*} | tail -n +2 | while read -r pty langue ag nom fichier reste; do
    [[ $langue == ${lg%:*}* && $fichier != mb/* ]] || continue
    mkdir -p "$jetons/${nom,,}/attributes"
    printf '<values>\n<value name="Name"\ntype="string">%s</value>\n<value name="Language"\ntype="string">%s</value>\n</values>\n' \
      "${nom//_/ }" "${lg#*:}" > "$jetons/${nom,,}/attributes/values.xml"
  done
done
echo "stand-in installation laid out under $HOME"
