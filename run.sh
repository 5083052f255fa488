#!/usr/bin/env bash
# 使い方: ./run.sh test
#         [DATA=データファイル.sql] ./run.sh example 団体 年度 健診回数 性別 年齢下限 年齢上限 分類１ 分類２ 分類３ [リンク名 | Excel]
# 足りないもの（Debian の mono-devel, xvfb, xauth）を入れてビルドし、SQL Server の代役を
# db/schema.sql とデータファイル（既定はテストのデータ）の新しいデータベースで起動して、
# テストまたは例を Mono で実行し、代役を止めます。
set -euo pipefail
cd "$(dirname "$0")"

if ! dpkg -s mono-devel xvfb xauth >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel xvfb xauth >/dev/null
fi
dotnet build Styles4PS.slnx -v q -nologo

# SQL Server の代役（App.config の 127.0.0.1,14330）
db=$(mktemp -d)/multimarker.db
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 "$db" db/schema.sql "${DATA:-tests/Styles4PS.Tests/data.sql}" &
server=$!
trap 'kill $server' EXIT
for i in $(seq 150); do
    (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null && break
    kill -0 $server
    sleep 0.2
done

case "${1:-}" in
    test)
        cd tests/Styles4PS.Tests/bin/Debug/net48
        xvfb-run -a env MONO_IOMAP=all mono Styles4PS.Tests.exe
        ;;
    example)
        shift
        cd example/bin/Debug/net48
        xvfb-run -a env MONO_IOMAP=all LANG=C.UTF-8 mono Example.exe "$@"
        ;;
    *)
        echo "使い方: ./run.sh test | ./run.sh example 引数..." >&2
        exit 2
        ;;
esac
