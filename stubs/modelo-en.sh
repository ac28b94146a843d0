#!/bin/bash
# Lays out a model folder in the Vosk stand-in's layout (stubs/Vosk.cs) from Debian's
# pocketsphinx-en-us: DEST/am/ the acoustic model plus an empty am/final.mdl (what the plugin
# looks for), DEST/graph/words.dict the dictionary, DEST/graph/lm.bin the language model.
# Usage: modelo-en.sh DEST   (DEST's name must hold "-en-", e.g. vosk-model-en-us-pocketsphinx)
set -e
if [ $# -ne 1 ]; then
    echo "usage: $0 DEST" >&2
    exit 2
fi
src=/usr/share/pocketsphinx/model/en-us
dest=$1
mkdir -p "$dest/am" "$dest/graph"
# Copies, not links: the folder may be zipped.
cp "$src"/en-us/* "$dest/am/"
: > "$dest/am/final.mdl"
cp "$src/cmudict-en-us.dict" "$dest/graph/words.dict"
cp "$src/en-us.lm.bin" "$dest/graph/lm.bin"
