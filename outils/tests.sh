#!/usr/bin/env bash
# Construit tout et lance tous les tests. Dernière ligne : « N passed, N failed ».
# Les tests du bureau (net48) tournent sous Mono et Xvfb ; ceux de la passerelle (net10) sous dotnet test.
set -u
cd "$(dirname "$0")/.."
bash outils/firebird.sh || { echo "0 passed, 1 failed"; exit 1; }
export MONO_IOMAP=all
# Pas de carte son ici : sous Mono, un bip du programme (SystemSounds) sans périphérique occupe un cœur sans fin ;
# un périphérique ALSA nul le joue.
export ALSA_CONFIG_PATH=$(mktemp); printf 'pcm.!default { type null }\n' > "$ALSA_CONFIG_PATH"
passed=0; failed=0
journal=$(mktemp -d)
for proj in tests/*/*.csproj; do
  nom=$(basename "$proj" .csproj)
  if ! dotnet build "$proj" -c Release -nologo -v q > "$journal/$nom.build" 2>&1; then
    grep -E 'error' "$journal/$nom.build" | sort -u | head -40
    echo "$nom : la construction a échoué"; failed=$((failed + 1)); continue
  fi
  if grep -q '<TargetFramework>net48<' "$proj"; then
    dll=$(dirname "$proj")/bin/Release/net48/$nom.dll
    xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe "$dll" -parallel none -noshadow 2>&1 | tee "$journal/$nom.log"
    ligne=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$journal/$nom.log" | tail -1)
    if [ -z "$ligne" ]; then failed=$((failed + 1)); continue; fi
    t=$(echo "$ligne" | sed -E 's/.*Total: ([0-9]+).*/\1/'); e=$(echo "$ligne" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
    f=$(echo "$ligne" | sed -E 's/.*Failed: ([0-9]+).*/\1/'); s=$(echo "$ligne" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
    passed=$((passed + t - f - s)); failed=$((failed + f + e))
  else
    dotnet test "$proj" -c Release --no-build -nologo 2>&1 | tee "$journal/$nom.log"
    ligne=$(grep -oE 'Failed: +[0-9]+, Passed: +[0-9]+' "$journal/$nom.log" | tail -1)
    if [ -z "$ligne" ]; then failed=$((failed + 1)); continue; fi
    f=$(echo "$ligne" | sed -E 's/Failed: +([0-9]+),.*/\1/'); p=$(echo "$ligne" | sed -E 's/.*Passed: +([0-9]+)/\1/')
    passed=$((passed + p)); failed=$((failed + f))
  fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
