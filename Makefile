# CYREVIA-1 RADIO
#   make test     ビルドしてテストを実行 (既定)
#   make run      プログラムを起動 (DISPLAY がなければ Xvfb の中で)
SHELL := /bin/bash
NUGET_PACKAGES ?= $(shell dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
XUNIT := $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
TESTS := tests/Cyrevia1.Tests/bin/Debug/net48/Cyrevia1.Tests.dll
XRUN := $(if $(DISPLAY),,xvfb-run -a)

.PHONY: test run

test:
	dotnet build tests/Cyrevia1.Tests/Cyrevia1.Tests.csproj
	@set -o pipefail; xvfb-run -a mono $(XUNIT) $(TESTS) -parallel none -noappdomain 2>&1 | tee tests/Cyrevia1.Tests/bin/test-output.txt; rc=$$?; \
	awk '/Total:/ { gsub(",", ""); for (i = 1; i < NF; i++) n[$$i] = $$(i+1) } \
	     END { printf "%d passed, %d failed\n", n["Total:"] - n["Errors:"] - n["Failed:"] - n["Skipped:"], n["Errors:"] + n["Failed:"] }' \
	     tests/Cyrevia1.Tests/bin/test-output.txt; exit $$rc

run:
	dotnet build Cyrevia1.csproj
	$(XRUN) mono bin/Cyrevia1.exe

