export PATH := $(CURDIR)/stubs:$(PATH)
export LD_LIBRARY_PATH := $(CURDIR)/stubs
export STANDIN_CAN := can_com4

.PHONY: test run

stubs/libc.so: stubs/socketcan.c
	gcc -shared -fPIC -o $@ $< -ldl

test: stubs/libc.so
	dotnet test tests

run: stubs/libc.so
	dotnet run --project src -- $(ARGS)
