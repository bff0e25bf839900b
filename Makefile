# Builds the engine stand-in and its database, builds PlnEditor, runs the tests, starts the server.
STUB := stubs/proteax_desktop
INSTALL := $(STUB)/install
ENGINE := $(INSTALL)/bin/windows/x86_64/proteax_desktop.5.dll
DATABASE := $(INSTALL)/db/proteax_desktop_mod_db.database
export PROTEAX_DESKTOP_5_HOME ?= $(CURDIR)/$(INSTALL)
export LD_LIBRARY_PATH := $(PROTEAX_DESKTOP_5_HOME)/bin/windows/x86_64$(if $(LD_LIBRARY_PATH),:$(LD_LIBRARY_PATH))
PORT ?= 8080
FASTCGI_PORT ?= 9000
RDKIT_LIBS := FileParsers SmilesParse Depictor ChemTransforms Fingerprints DataStructs GraphMol RDGeometryLib RDGeneral

build: engine
	dotnet build src/PlnEditor

engine: $(ENGINE) $(DATABASE)

$(ENGINE): $(STUB)/proteax_desktop.cpp
	mkdir -p $(@D)
	g++ -std=c++17 -O1 -shared -fPIC -I/usr/include/rdkit -o $@ $< $(RDKIT_LIBS:%=-lRDKit%) -linchi -lsqlite3 -ldl

$(DATABASE): $(STUB)/schema.sql
	mkdir -p $(@D)
	rm -f $@
	sqlite3 $@ < $<

test: engine
	dotnet test tests/PlnEditor.Tests

# serves src/PlnEditor at http://127.0.0.1:$(PORT)/ until stopped
start: build
	@run=$$(mktemp -d); \
	sed -e "s|@PORT@|$(PORT)|; s|@FASTCGI_PORT@|$(FASTCGI_PORT)|; s|@RUN@|$$run|; s|@ROOT@|$(CURDIR)/src/PlnEditor|" nginx.conf > $$run/nginx.conf; \
	fastcgi-mono-server4 /applications=/:$(CURDIR)/src/PlnEditor /socket=tcp:127.0.0.1:$(FASTCGI_PORT) & fastcgi=$$!; \
	nginx -p $$run -c $$run/nginx.conf & web=$$!; \
	trap 'kill $$fastcgi $$web 2>/dev/null; wait; rm -rf $$run' EXIT INT TERM; \
	echo "Serving http://127.0.0.1:$(PORT)/ until stopped"; \
	wait

.PHONY: build engine test start
