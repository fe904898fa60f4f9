#!/usr/bin/env bash
# Builds the program and the tests, then runs each test class in a process of its own under Xvfb:
# Mono's Windows Forms shares one X connection among the window threads of a process, and windows
# that earlier classes left on their threads can hold up the next class's windows. A class whose
# process crashes or hangs is ended after ten minutes (with all it started) and named; Mono is told
# not to wait for a debugger's backtrace after a crash.
cd "$(dirname "$0")/.."
project=tests/LordaRio.Tests/LordaRio.Tests.csproj
dotnet build "$project" || exit 1
export MONO_DEBUG=no-gdb-backtrace
failed=""
for class in $(grep -ho "public class [A-Za-z]*Tests\b" tests/LordaRio.Tests/*.cs | cut -d' ' -f3 | sort); do
    timeout -k 30 600 xvfb-run -a dotnet test "$project" --no-build --filter "FullyQualifiedName~LordaRio.Tests.$class." \
        --logger "console;verbosity=normal" < /dev/null
    code=$?
    if [ $code -ne 0 ]; then
        [ $code -eq 124 ] || [ $code -eq 137 ] && echo "$class: ended after ten minutes"
        failed="$failed $class"
    fi
done
[ -z "$failed" ] || { echo "Failed classes:$failed"; exit 1; }
