#!/usr/bin/env bash
# Builds the program and the tests, then runs each test class in a process of its own under Xvfb:
# Mono's Windows Forms shares one X connection among the window threads of a process, and windows
# that earlier classes left on their threads can hold up the next class's windows.
cd "$(dirname "$0")/.."
project=tests/LordaRio.Tests/LordaRio.Tests.csproj
dotnet build "$project" || exit 1
status=0
for class in $(grep -ho "public class [A-Za-z]*Tests\b" tests/LordaRio.Tests/*.cs | cut -d' ' -f3 | sort); do
    xvfb-run -a dotnet test "$project" --no-build --filter "FullyQualifiedName~LordaRio.Tests.$class." || status=1
done
exit $status
