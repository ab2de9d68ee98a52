#!/bin/bash
# Stand-in for Office (Word, Excel) editing a document in pridarix's work folder; a tester runs it in
# Office's place: creates the owner lock file ~$<name> beside the document, waits 2 s, appends a line
# to the document (unless --no-change), waits 1 s and deletes the lock file, as Office does on close.
if [ $# -lt 1 ] || [ ! -f "$1" ] || { [ $# -ge 2 ] && [ "$2" != "--no-change" ]; }; then
    echo "usage: office.sh <document path> [--no-change]" >&2
    exit 2
fi
doc="$1"
lock="$(dirname "$doc")/~\$$(basename "$doc")"
echo "owner ${USER:-tester}" > "$lock"
echo "locked: $lock"
sleep 2
if [ "$2" != "--no-change" ]; then
    echo "changed by office.sh $(date '+%F %T')" >> "$doc"
    echo "changed: $doc"
fi
sleep 1
rm -f "$lock"
echo "unlocked: $doc"
