#!/usr/bin/env bash
# Builds everything and runs every test.
set -e
cd "$(dirname "$0")"
dotnet test FENMERIO.sln
