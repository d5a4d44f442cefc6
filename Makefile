# Builds the stand-ins in stubs/, the program and its tests. The stand-ins are found by Mono on
# LD_LIBRARY_PATH, and explorer.exe on PATH.
STUBS = stubs/libuser32.so stubs/libwinscard.so
export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)

.PHONY: build test run

stubs/lib%.so: stubs/%.c
	gcc -shared -fPIC -o $@ $<

build: $(STUBS)
	dotnet build src/NfcWriter.csproj

# Mono reads HOME once at start, so the tests get a fresh one: they never touch the user's
# addresses or log.
test: $(STUBS)
	dotnet build tests/NfcWriter.Tests.csproj
	home=$$(mktemp -d) && HOME=$$home xvfb-run -a dotnet test tests/NfcWriter.Tests.csproj --no-build; \
	rc=$$?; rm -rf "$$home"; exit $$rc

run: build
	PATH="$(CURDIR)/stubs:$$PATH" mono src/bin/Debug/net48/NfcWriter.exe
