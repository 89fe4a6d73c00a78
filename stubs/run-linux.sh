#!/usr/bin/env bash
# Runs ANNA on Linux (Mono) on the stand-ins of stubs/: builds ANNA and the stand-ins, puts the stand-in NAudio
# (stubs/NAudio) over NAudio.dll in ANNA's run folder, starts the voice-router stand-in (stubs/VoiceRouter) on
# 127.0.0.1 and starts ANNA with ANNA_VOICE_ENDPOINT pointing at it. Arguments go to ANNA.exe (e.g. --preview DIR).
# Settings: ANNA_MICROPHONE_FILE (24 kHz mono 16-bit WAV the microphone plays), ANNA_TRANSCRIPT_FILE (what is said in
# it, one answer a line), ANNA_SPEAKER_FILE (WAV of what the speaker played), ANNA_VOICE_PORT (default 8765).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
for project in src/ANNA.csproj stubs/NAudio/NAudio.csproj stubs/VoiceRouter/VoiceRouter.csproj; do
  dotnet build "$root/$project" -nologo -v q -clp:ErrorsOnly
done
run="$root/src/bin/Debug/net48"
cp "$root"/stubs/NAudio/bin/Debug/net48/NAudio*.dll "$run/"
port="${ANNA_VOICE_PORT:-8765}"
mono "$root/stubs/VoiceRouter/bin/Debug/net48/VoiceRouter.exe" "$port" ${ANNA_TRANSCRIPT_FILE:+"$ANNA_TRANSCRIPT_FILE"} &
router=$!
trap 'kill $router' EXIT
export ANNA_VOICE_ENDPOINT="ws://127.0.0.1:$port/edda-router/v1/anna-gemini"
cd "$run"
if [ -n "${DISPLAY:-}" ]; then mono ANNA.exe "$@"; else xvfb-run -a mono ANNA.exe "$@"; fi
