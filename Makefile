STUBS = stubs/device stubs/libFTD2XX.so stubs/libptyshim.so
RUN = LD_PRELOAD=$(CURDIR)/stubs/libptyshim.so LD_LIBRARY_PATH=$(CURDIR)/stubs

.PHONY: test stubs example

test: stubs
	$(RUN) dotnet test tests/Tests.csproj

stubs: $(STUBS)

stubs/device: stubs/device.c
	gcc -O2 -Wall -o $@ $<

stubs/libFTD2XX.so: stubs/ftd2xx.c
	gcc -O2 -Wall -shared -fPIC -o $@ $<

stubs/libptyshim.so: stubs/ptyshim.c
	gcc -O2 -Wall -shared -fPIC -o $@ $< -ldl

example: stubs
	bash examples/Flash/run.sh
