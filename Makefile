# Builds the engine stand-in and its database, builds PlnEditor, runs the tests, starts the server.
STUB := stubs/proteax_desktop
INSTALL := $(STUB)/install
ENGINE := $(INSTALL)/bin/windows/x86_64/proteax_desktop.5.dll
DATABASE := $(INSTALL)/db/proteax_desktop_mod_db.database
export PROTEAX_DESKTOP_5_HOME ?= $(CURDIR)/$(INSTALL)
export LD_LIBRARY_PATH := $(PROTEAX_DESKTOP_5_HOME)/bin/windows/x86_64$(if $(LD_LIBRARY_PATH),:$(LD_LIBRARY_PATH))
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

.PHONY: build engine test
