#!/usr/bin/env bash
# 使い方: ./run.sh test
# 足りないもの（Debian の mono-devel, xvfb, xauth）を入れ、ビルドしてテストを Mono で実行します。
set -euo pipefail
cd "$(dirname "$0")"

if ! dpkg -s mono-devel xvfb xauth >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel xvfb xauth >/dev/null
fi
dotnet build Styles4PS.slnx -v q -nologo

case "${1:-}" in
    test)
        cd tests/Styles4PS.Tests/bin/Debug/net48
        xvfb-run -a env MONO_IOMAP=all mono Styles4PS.Tests.exe
        ;;
    *)
        echo "使い方: ./run.sh test" >&2
        exit 2
        ;;
esac
