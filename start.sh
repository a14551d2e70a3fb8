#!/usr/bin/env bash
# HEALER 시작: 빌드 → 작업폴더 run/ 배치(.res, setting.ini, 서버 데이터) → 대역 서버 → mono HEALER.exe
# Mono 는 C:\...\이름 을 백슬래시가 든 현재 폴더의 파일 이름 하나로 읽는다: run/ 안에 그 이름 그대로 둔다.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD

# HEALER 는 관리자 권한이 필요하다(아니면 Main 이 runas 로 끝없이 다시 시작한다) — Mono 에서는 root
if [ "$(id -u)" -ne 0 ]; then
    if command -v sudo >/dev/null && sudo -v; then exec sudo "$root/start.sh" "$@"; fi
    echo "HEALER 는 관리자(root) 권한이 필요합니다: root 로, 또는 sudo 를 쓸 수 있는 사용자로 ./start.sh 를 실행하세요." >&2
    exit 1
fi

dotnet build src/HEALER.csproj -nologo -v q
dotnet build stubs/StandInServer/StandInServer.csproj -nologo -v q

mkdir -p run
for f in stubs/res/*.res; do cp "$f" "run/C:\\LS_SEC\\xingAPI\\Res\\$(basename "$f")"; done

# 주소 설정만 대역 서버(127.0.0.1)로 덮고 나머지 저장값은 둔다
ini='run/C:\Healer\setting.ini'
touch "$ini"
grep -vE '^(ServerHost|ServerPort|TelegramApiBase|DeepSeekApiBase)=' "$ini" > "$ini.tmp" || true
cat >> "$ini.tmp" <<'EOF'
ServerHost=127.0.0.1
ServerPort=39190
TelegramApiBase=http://127.0.0.1:39191
DeepSeekApiBase=http://127.0.0.1:39191
EOF
mv "$ini.tmp" "$ini"

mkdir -p run/server-data && cp -rn stubs/data/server/. run/server-data/   # 이미 있는 파일(저장된 데이터)은 그대로

mono stubs/StandInServer/bin/Debug/net48/StandInServer.exe --data "$root/run/server-data" > run/standin-server.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for i in $(seq 50); do ss -ltn | grep -q ":39190 " && break; sleep 0.2; done

cd run
if [ -n "${DISPLAY:-}" ]; then
    mono "$root/src/bin/Debug/HEALER.exe"
else
    xvfb-run -a -s "-screen 0 1680x1050x24" mono "$root/src/bin/Debug/HEALER.exe"
fi
