#!/bin/sh
# Editor (zkušební produkt): zapíše své argumenty a pracovní složku do launched.txt vedle sebe.
dir=$(dirname "$0")
{
    echo "args: $*"
    echo "cwd: $(pwd)"
} > "$dir/launched.txt"
