# CYREVIA-1 RADIO
#   make test     ビルドしてテストを実行 (既定)
#   make run      プログラムを起動 (DISPLAY がなければ Xvfb の中で)
#   make example  周波数特性グラフの例を起動
SHELL := /bin/bash
NUGET_PACKAGES ?= $(shell dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
XUNIT := $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
TESTS := tests/Cyrevia1.Tests/bin/Debug/net48/Cyrevia1.Tests.dll
EXAMPLE := examples/FreqResponseGraphExample/bin/Debug/net48/FreqResponseGraphExample.exe
XRUN := $(if $(DISPLAY),,xvfb-run -a)

.PHONY: test run example

test:
	dotnet build tests/Cyrevia1.Tests/Cyrevia1.Tests.csproj
	dotnet build examples/FreqResponseGraphExample/FreqResponseGraphExample.csproj
	@set -o pipefail; xvfb-run -a mono $(XUNIT) $(TESTS) -parallel none -noappdomain 2>&1 | tee tests/Cyrevia1.Tests/bin/test-output.txt; rc=$$?; \
	awk '/Total:/ { gsub(",", ""); for (i = 1; i < NF; i++) n[$$i] = $$(i+1) } \
	     END { printf "%d passed, %d failed\n", n["Total:"] - n["Errors:"] - n["Failed:"] - n["Skipped:"], n["Errors:"] + n["Failed:"] }' \
	     tests/Cyrevia1.Tests/bin/test-output.txt; exit $$rc

run:
	dotnet build Cyrevia1.csproj
	$(XRUN) mono bin/Cyrevia1.exe

example:
	dotnet build examples/FreqResponseGraphExample/FreqResponseGraphExample.csproj
	$(XRUN) mono $(EXAMPLE)
