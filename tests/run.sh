#!/usr/bin/env bash
# Builds once, then runs each test class in a test host of its own: the program keeps its state in
# statics (jmDic, ClassEbest's LS session, Boyoo's ledger, GlobalSetting), so each part starts fresh.
set -u
cd "$(dirname "$0")/.."
# 시험 호스트에는 UI 스레드가 둘(LS 세션·시험)이다: Mono 의 XIM 은 한 스레드가 창을 만들며(XCreateIC) 필터를 등록할 때
# 다른 스레드의 XFilterEvent 가 libX11 에서 죽기도 한다(SIGSEGV) — 시험은 입력기를 쓰지 않으니 끈다
export MONO_WINFORMS_XIM_STYLE=disabled
dotnet build tests/HEALER.Tests -nologo -v q || exit 1
pass=0; fail=0
for c in $(grep -hoE "^ *public (sealed )?class [A-Za-z]+Tests\b" tests/HEALER.Tests/*.cs | awk '{print $NF}' | sort -u); do
    out=$(timeout 900 dotnet test tests/HEALER.Tests --no-build --filter "FullyQualifiedName~$c." 2>&1)   # 멈춘 클래스는 실패로
    echo "$out" | grep -vE "^(Test run for|A total of|VSTest version|Starting test execution)" | sed '/^\s*$/d'
    p=$(echo "$out" | grep -oE "Passed: +[0-9]+" | grep -oE "[0-9]+" | tail -1)
    f=$(echo "$out" | grep -oE "Failed: +[0-9]+" | grep -oE "[0-9]+" | tail -1)
    [ -z "$p" ] && [ -z "$f" ] && f=1
    echo "$out" | grep -q "Test Run Aborted" && [ "${f:-0}" -eq 0 ] && f=1   # 호스트가 죽은 클래스(남은 시험은 돌지 않았다)도 실패로
    pass=$((pass + ${p:-0})); fail=$((fail + ${f:-0}))
done
echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
