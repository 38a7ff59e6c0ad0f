#!/usr/bin/env bash
# Lays a stand-in bundle in folder $1: the stand-in program in outputs/ClipFever-1.1/, the stand-in
# Python in runtime/python/, preparar.py and an empty work/.
set -e
here=$(dirname "$0")
dotnet build "$here/ClipFever.csproj" -o "$1/outputs/ClipFever-1.1"
mkdir -p "$1/runtime/python" "$1/work"
cp "$here/preparar.py" "$1/"
cp "$here/python.exe" "$1/runtime/python/"
