// STAND-IN for the native engine proteax_desktop.5.dll that src/ProteaxDesktop.cs wraps; the real
// engine can't be had here. This is not that engine: it exports the same PrtxDsk_* entry points
// (plus LoadLibrary, for Mono's dllmap of kernel32.dll) and does their work with the plainest
// rules: chemistry is handed on to RDKit, InChI to libinchi, storage to SQLite. It accepts no
// licence: PrtxDsk_set_license_filename always fails.
#include <GraphMol/GraphMol.h>
#include <GraphMol/MolOps.h>
#include <GraphMol/PeriodicTable.h>
#include <GraphMol/SmilesParse/SmilesParse.h>
#include <GraphMol/SmilesParse/SmilesWrite.h>
#include <GraphMol/FileParsers/FileParsers.h>
#include <GraphMol/FileParsers/MolFileStereochem.h>
#include <GraphMol/Depictor/RDDepictor.h>
#include <GraphMol/ChemTransforms/MolFragmenter.h>
#include <GraphMol/Fingerprints/MorganFingerprints.h>
#include <DataStructs/ExplicitBitVect.h>
#include <RDGeneral/versions.h>
#include <inchi_api.h>
#include <sqlite3.h>
#include <dlfcn.h>
#include <algorithm>
#include <cstring>
#include <iterator>
#include <set>
#include <sstream>

using namespace RDKit;
typedef std::runtime_error Error;
typedef std::vector<std::pair<std::string, int>> Formula;	// element counts in order of first appearance

static std::string err, out, out2;
static sqlite3 *db;
static sqlite3_stmt *slots[16];

// the 20 residue codes, their three-letter codes and L-form templates ([*:1] on N, [*:2] on the carbonyl C)
static const char CODES[] = "ACDEFGHIKLMNPQRSTVWY";
static const char *THREE[] = {"Ala", "Cys", "Asp", "Glu", "Phe", "Gly", "His", "Ile", "Lys", "Leu",
	"Met", "Asn", "Pro", "Gln", "Arg", "Ser", "Thr", "Val", "Trp", "Tyr"};
static const char *TEMPLATES[] = {"[*:1]N[C@@H](C)C([*:2])=O", "[*:1]N[C@@H](CS)C([*:2])=O",
	"[*:1]N[C@@H](CC(=O)O)C([*:2])=O", "[*:1]N[C@@H](CCC(=O)O)C([*:2])=O", "[*:1]N[C@@H](Cc1ccccc1)C([*:2])=O",
	"[*:1]NCC([*:2])=O", "[*:1]N[C@@H](Cc1c[nH]cn1)C([*:2])=O", "[*:1]N[C@@H]([C@@H](C)CC)C([*:2])=O",
	"[*:1]N[C@@H](CCCCN)C([*:2])=O", "[*:1]N[C@@H](CC(C)C)C([*:2])=O", "[*:1]N[C@@H](CCSC)C([*:2])=O",
	"[*:1]N[C@@H](CC(N)=O)C([*:2])=O", "[*:1]N1CCC[C@H]1C([*:2])=O", "[*:1]N[C@@H](CCC(N)=O)C([*:2])=O",
	"[*:1]N[C@@H](CCCNC(N)=N)C([*:2])=O", "[*:1]N[C@@H](CO)C([*:2])=O", "[*:1]N[C@@H]([C@@H](C)O)C([*:2])=O",
	"[*:1]N[C@@H](C(C)C)C([*:2])=O", "[*:1]N[C@@H](Cc1c[nH]c2ccccc12)C([*:2])=O",
	"[*:1]N[C@@H](Cc1ccc(O)cc1)C([*:2])=O"};

// a residue (code is its letter) or a terminal (code 'n' or 'c', x is H, OH, a name or an inline SMILES)
struct Unit { char code; std::string x, structure; bool dform = false, named = false; };
struct Chain { Unit nterm, cterm; std::vector<Unit> res; };
struct Protein { std::string format, id, name; std::vector<Chain> chains; std::unique_ptr<RWMol> mol; };

static std::string S(const char *p) { return p ? p : ""; }
static std::string winpath(std::string p) { std::replace(p.begin(), p.end(), '\\', '/'); return p; }
static bool inline_smiles(const std::string &x) { return x.find("[*:") != std::string::npos; }
static bool terminal(const Unit &u) { return u.code == 'n' || u.code == 'c'; }

template <class F> static int guard(F f)
{
	try { f(); return 0; }
	catch (const std::exception &e) { err = e.what(); }
	catch (...) { err = "Unexpected engine error."; }
	return 1;
}

static void give(std::string s, const char **res, intptr_t *len) { out = std::move(s); *res = out.c_str(); if (len) *len = out.size(); }

static std::string join(const std::vector<std::string> &v, const std::string &sep)
{
	std::string s;
	for (size_t i = 0; i < v.size(); i++) s += (i ? sep : "") + v[i];
	return s;
}

// splits s at sep where no bracket or brace is open
static std::vector<std::string> split_top(const std::string &s, char sep)
{
	std::vector<std::string> parts(1);
	int depth = 0;
	for (char c : s) {
		if (c == '{' || c == '[') depth++;
		if (c == '}' || c == ']') depth--;
		if (c == sep && !depth) parts.emplace_back(); else parts.back() += c;
	}
	return parts;
}

static std::string trim(const std::string &s)
{
	size_t a = s.find_first_not_of(" \t\r\n"), b = s.find_last_not_of(" \t\r\n");
	return a == std::string::npos ? "" : s.substr(a, b - a + 1);
}

// the value of key in "key=value;..." (dflt when absent); any other key is an error
static std::string option(const std::string &params, const std::string &key, const std::string &dflt)
{
	std::string v = dflt;
	for (auto &p : split_top(params, ';')) {
		if (trim(p).empty()) continue;
		size_t eq = p.find('=');
		if (key.empty() || eq == std::string::npos || trim(p.substr(0, eq)) != key) throw Error("Unknown parameter '" + trim(p) + "'.");
		v = trim(p.substr(eq + 1));
	}
	return v;
}

// the first column of the first row of a query, "" for none
static std::string query1(const std::string &sql, const std::vector<std::string> &args)
{
	if (!db) throw Error("No modification database is open.");
	sqlite3_stmt *st;
	if (sqlite3_prepare_v2(db, sql.c_str(), -1, &st, 0)) throw Error(sqlite3_errmsg(db));
	for (size_t i = 0; i < args.size(); i++) sqlite3_bind_text(st, i + 1, args[i].c_str(), -1, SQLITE_TRANSIENT);
	std::string r;
	if (sqlite3_step(st) == SQLITE_ROW && sqlite3_column_text(st, 0)) r = (const char *)sqlite3_column_text(st, 0);
	sqlite3_finalize(st);
	return r;
}

static std::string default_structure(const std::string &t)
{
	if (t == "n") return "[H][*:1]";
	if (t == "c") return "O[*:1]";
	if (t.size() == 1 && strchr(CODES, t[0])) return TEMPLATES[strchr(CODES, t[0]) - CODES];
	throw Error("Unknown residue code '" + t + "'.");
}

static std::unique_ptr<RWMol> fragment(const std::string &s)
{
	RWMol *m;
	if (s.find("M  END") != std::string::npos) m = MolBlockToMol(s, true, false, false);
	else { SmilesParserParams p; p.removeHs = false; m = SmilesToMol(s, p); }
	if (!m) throw Error("Unreadable structure '" + s + "'.");
	return std::unique_ptr<RWMol>(m);
}

// finds the structure of a unit; where says where it stands, for the error message
static void resolve(Unit &u, const std::string &where)
{
	if (inline_smiles(u.x)) u.structure = u.x;
	else if (terminal(u) ? u.x == (u.code == 'n' ? "H" : "OH") : u.x.empty() || u.x == "d") {
		u.structure = default_structure(std::string(1, u.code));
		u.dform = u.x == "d";
	} else {
		u.structure = query1(std::string("select structure from modifications where ") +
			(terminal(u) ? "terminal_endpoint" : "residue_code") +
			" = ? and upper(primary_name) = upper(?) and is_enabled = 'Y'", {std::string(1, toupper(u.code)), u.x});
		u.named = true;
		if (u.structure.empty()) throw Error("Unknown modification '" + u.x + "' " + where + ".");
	}
}

static std::vector<Unit> parse_residues(const std::string &s, int chain)
{
	std::vector<Unit> res;
	for (size_t i = 0; i < s.size();) {
		std::string where = "at position " + std::to_string(res.size() + 1) + " of chain " + std::to_string(chain);
		if (!s[i] || !strchr(CODES, s[i])) throw Error("Unknown residue code '" + s.substr(i, 1) + "' " + where + ".");
		Unit u{s[i++]};
		if (i < s.size() && s[i] == '{') {
			size_t end = i + split_top(s.substr(i), '}')[0].size() + 1;	// just past the matching brace
			if (end > s.size()) throw Error("Unclosed '{' " + where + ".");
			u.x = s.substr(i + 1, end - i - 2);
			i = end;
		}
		resolve(u, "for residue '" + std::string(1, u.code) + "' " + where);
		res.push_back(u);
	}
	return res;
}

static Unit parse_terminal(std::string t, char code, int chain)
{
	if (t.size() > 1 && t[0] == '{' && t.back() == '}') t = t.substr(1, t.size() - 2);
	Unit u{code, t};
	resolve(u, std::string("for the ") + (char)toupper(code) + "-terminal of chain " + std::to_string(chain));
	return u;
}

static Protein parse(const std::string &text)
{
	Protein p;
	std::string t = trim(text);
	if (t.find("M  END") != std::string::npos) {
		p.format = "MOL";
		p.id = trim(text.substr(0, text.find('\n')));
		p.mol = fragment(text);
		return p;
	}
	std::vector<std::string> chains;
	if (!t.empty() && t[0] == '>') {
		p.format = "FASTA";
		std::istringstream in(t);
		for (std::string line; std::getline(in, line);) {
			line = trim(line);
			if (!line.empty() && line[0] == '>') {
				if (chains.empty()) {
					size_t sp = line.find(' ');
					p.id = line.substr(1, sp == std::string::npos ? sp : sp - 1);
					if (sp != std::string::npos) p.name = trim(line.substr(sp));
				}
				chains.emplace_back();
			} else for (char c : line) if (!isspace(c)) chains.back() += c;
		}
	} else {
		p.format = "PLN";
		chains = split_top(t, '.');
	}
	for (size_t i = 0; i < chains.size(); i++) {
		std::vector<std::string> parts = p.format == "PLN" ? split_top(chains[i], '-') : std::vector<std::string>{chains[i]};
		if (parts.size() != 1 && parts.size() != 3)
			throw Error("Chain " + std::to_string(i + 1) + " is neither RESIDUES nor NTERM-RESIDUES-CTERM.");
		Chain c;
		c.nterm = parse_terminal(parts.size() == 3 ? parts[0] : "H", 'n', i + 1);
		c.cterm = parse_terminal(parts.size() == 3 ? parts[2] : "OH", 'c', i + 1);
		c.res = parse_residues(parts[parts.size() == 3], i + 1);
		if (c.res.empty()) throw Error("Chain " + std::to_string(i + 1) + " has no residues.");
		p.chains.push_back(c);
	}
	return p;
}

// joins the units' structures at their attachment points; any point left becomes H
static std::unique_ptr<RWMol> build(const Protein &p)
{
	if (p.mol) return std::unique_ptr<RWMol>(new RWMol(*p.mol));
	RWMol all;
	int label = 0;
	auto add = [&](const Unit &u, int l1, int l2) {
		auto f = fragment(u.structure);
		for (auto a : f->atoms()) {
			if (u.dform) a->invertChirality();
			if (a->getAtomicNum()) continue;
			int k = a->getAtomMapNum();
			a->setAtomMapNum(k == 1 ? l1 : k == 2 ? l2 : 0);
		}
		all.insertMol(*f);
	};
	for (auto &c : p.chains) {
		add(c.nterm, ++label, 0);
		for (auto &r : c.res) { add(r, label, label + 1); label++; }
		add(c.cterm, label, 0);
	}
	std::unique_ptr<RWMol> m(new RWMol(*molzip(all)));
	for (auto a : m->atoms()) if (!a->getAtomicNum()) { a->setAtomicNum(1); a->setAtomMapNum(0); }
	MolOps::removeHs(*m);
	return m;
}

static int atomic_number(const std::string &el)
{
	int n = 0;
	try { n = PeriodicTable::getTable()->getAtomicNumber(el); } catch (...) {}
	if (n < 1) throw Error("Unknown element '" + el + "'.");
	return n;
}

static void add_count(Formula &f, const std::string &el, int n)
{
	for (auto &e : f) if (e.first == el) { e.second += n; return; }
	f.push_back({el, n});
}

static Formula mol_formula(const ROMol &m)
{
	Formula f;
	for (auto a : m.atoms()) if (a->getAtomicNum()) {
		add_count(f, a->getSymbol(), 1);
		if (a->getTotalNumHs()) add_count(f, "H", a->getTotalNumHs());
	}
	return f;
}

static Formula parse_formula(const std::string &s)
{
	Formula f;
	for (size_t i = 0; i < s.size();) {
		if (!isupper(s[i])) throw Error("Bad formula '" + s + "' at position " + std::to_string(i + 1) + ".");
		std::string el(1, s[i++]);
		while (i < s.size() && islower(s[i])) el += s[i++];
		atomic_number(el);
		size_t j = i;
		if (i < s.size() && (s[i] == '-' || s[i] == '+')) i++;
		while (i < s.size() && isdigit(s[i])) i++;
		std::string n = s.substr(j, i - j);
		if (n == "-" || n == "+") throw Error("Bad count of '" + el + "' in formula '" + s + "'.");
		add_count(f, el, n.empty() ? 1 : std::stoi(n));
	}
	return f;
}

static std::string write_formula(Formula f, char format)
{
	if (format == 'H') {
		bool carbon = std::any_of(f.begin(), f.end(), [](const std::pair<std::string, int> &e) { return e.first == "C" && e.second; });
		auto rank = [&](const std::string &el) { return el == "C" && carbon ? "0" : el == "H" && carbon ? "1" : "2" + el; };
		std::stable_sort(f.begin(), f.end(), [&](const std::pair<std::string, int> &a, const std::pair<std::string, int> &b) { return rank(a.first) < rank(b.first); });
	} else if (format != 'N') throw Error(std::string("Unknown formula format '") + format + "'.");
	std::string s;
	for (auto &e : f) if (e.second) s += e.first + (e.second == 1 ? "" : std::to_string(e.second));
	return s;
}

static double mass(const Formula &f, bool mono)
{
	double m = 0;
	for (auto &e : f) m += e.second * (mono ? PeriodicTable::getTable()->getMostCommonIsotopeMass(e.first) : PeriodicTable::getTable()->getAtomicWeight(e.first));
	return m;
}

static std::string crc64(const std::string &s)
{
	static uint64_t table[256];
	for (int i = 0; i < 256 && !table[255]; i++) {
		uint64_t part = i;
		for (int j = 0; j < 8; j++) part = part & 1 ? (part >> 1) ^ 0xD800000000000000ULL : part >> 1;
		table[i] = part;
	}
	uint64_t crc = 0;
	for (unsigned char c : s) crc = table[(crc ^ c) & 0xff] ^ (crc >> 8);
	char hex[17];
	snprintf(hex, sizeof hex, "%016llX", (unsigned long long)crc);
	return hex;
}

static std::string text(const Unit &u)
{
	if (terminal(u)) return inline_smiles(u.x) ? "{" + u.x + "}" : u.x;
	return std::string(1, u.code) + (u.x.empty() ? "" : "{" + u.x + "}");
}

static std::string sequence(const Chain &c, bool with_x)
{
	std::string s;
	for (auto &r : c.res) s += with_x ? text(r) : std::string(1, r.code);
	return s;
}

static std::string chain_pln(const Chain &c, bool three)
{
	std::vector<std::string> v{text(c.nterm)};
	std::string s;
	for (auto &r : c.res) {
		if (three) v.push_back(THREE[strchr(CODES, r.code) - CODES] + (r.x.empty() ? "" : "{" + r.x + "}"));
		else s += text(r);
	}
	if (!three) v.push_back(s);
	v.push_back(text(c.cterm));
	return join(v, "-");
}

static std::string as_pln(const Protein &p, bool three = false)
{
	std::vector<std::string> v;
	for (auto &c : p.chains) v.push_back(chain_pln(c, three));
	return join(v, ".");
}

// chain:site=text for each unit of p that differs from r's, or without r from the plain residue or terminal
static std::string sites(const Protein &p, const Protein *r, const char *sep)
{
	std::vector<std::string> v;
	for (size_t i = 0; i < p.chains.size(); i++) {
		auto site = [&](const Unit &u, const Unit *ref, const std::string &where) {
			std::string plain = u.code == 'n' ? "H" : u.code == 'c' ? "OH" : std::string(1, u.code);
			if (text(u) != (ref ? text(*ref) : plain)) v.push_back(std::to_string(i + 1) + ":" + where + "=" + text(u));
		};
		const Chain &c = p.chains[i], *d = r ? &r->chains[i] : nullptr;
		site(c.nterm, d ? &d->nterm : nullptr, "N");
		for (size_t j = 0; j < c.res.size(); j++) site(c.res[j], d ? &d->res[j] : nullptr, std::to_string(j + 1));
		site(c.cterm, d ? &d->cterm : nullptr, "C");
	}
	return join(v, sep);
}

static std::string header(const Protein &p, size_t i)
{
	return p.id.empty() ? "chain_" + std::to_string(i + 1) : p.id;
}

// the sequence in lines of 60, blocks of block residues separated by a space
static std::string lines60(const std::string &seq, size_t block, const std::string &indent, bool numbered)
{
	std::string s;
	for (size_t i = 0; i < seq.size(); i += 60) {
		s += numbered ? std::to_string(i + 1) + " " : indent;
		for (size_t j = i; j < std::min(seq.size(), i + 60); j += block) s += (j > i ? " " : "") + seq.substr(j, block);
		s += "\n";
	}
	return s;
}

static std::string molfile(RWMol &m)
{
	m.updatePropertyCache(false);
	if (!m.getNumConformers()) RDDepict::compute2DCoords(m);
	return MolToMolBlock(m);
}

static std::string inchi(const ROMol &m0, bool key)
{
	RWMol m(m0);
	MolOps::Kekulize(m);
	RDDepict::compute2DCoords(m);
	WedgeMolBonds(m, &m.getConformer());
	std::vector<inchi_Atom> at(m.getNumAtoms());
	memset(at.data(), 0, at.size() * sizeof(inchi_Atom));
	for (auto a : m.atoms()) {
		inchi_Atom &x = at[a->getIdx()];
		RDGeom::Point3D pos = m.getConformer().getAtomPos(a->getIdx());
		x.x = pos.x; x.y = pos.y;
		strncpy(x.elname, a->getSymbol().c_str(), ATOM_EL_LEN - 1);
		x.num_iso_H[0] = a->getTotalNumHs();
		x.charge = a->getFormalCharge();
	}
	for (auto b : m.bonds()) {
		inchi_Atom &x = at[b->getBeginAtomIdx()];
		if (x.num_bonds == MAXVAL) throw Error("Too many bonds for InChI.");
		x.neighbor[x.num_bonds] = b->getEndAtomIdx();
		x.bond_type[x.num_bonds] = b->getBondType() == Bond::DOUBLE ? 2 : b->getBondType() == Bond::TRIPLE ? 3 : 1;
		x.bond_stereo[x.num_bonds++] = b->getBondDir() == Bond::BEGINWEDGE ? INCHI_BOND_STEREO_SINGLE_1UP
			: b->getBondDir() == Bond::BEGINDASH ? INCHI_BOND_STEREO_SINGLE_1DOWN : INCHI_BOND_STEREO_NONE;
	}
	char options[] = "";
	inchi_Input in{at.data(), nullptr, options, (AT_NUM)at.size(), 0};
	inchi_Output res{};
	int rc = GetStdINCHI(&in, &res);
	std::string s = res.szInChI ? res.szInChI : "", msg = res.szMessage ? res.szMessage : "";
	FreeStdINCHI(&res);
	if ((rc != inchi_Ret_OKAY && rc != inchi_Ret_WARNING) || s.empty()) throw Error("No InChI for this structure: " + msg);
	if (!key) return s;
	char k[32], x1[65], x2[65];
	if (GetINCHIKeyFromINCHI(s.c_str(), 0, 0, k, x1, x2) != INCHIKEY_OK) throw Error("No InChIKey for " + s);
	return k;
}

static std::string unary(const std::string &t, int code, const std::string &params)
{
	Protein p = parse(t);
	std::string opt = code == 1014 || code == 1015 ? params : option(params,
		code == 1005 ? "inline-mod-format" : code == 1008 ? "residue-format" : code == 1013 ? "explicit-hydrogen-mask" : "",
		code == 1005 ? "SMILES" : code == 1008 ? "1" : "");
	std::vector<std::string> v;
	switch (code) {
	case 1000: return p.format;
	case 1001: return p.id;
	case 1002: return p.name;
	case 1003: case 1006: case 1016:
		for (auto &c : p.chains) v.push_back(sequence(c, code == 1003));
		if (code == 1016) std::sort(v.begin(), v.end());
		return join(v, ".");
	case 1004: return sites(p, nullptr, "\n");
	case 1005:
		if (opt != "SMILES") throw Error("Unknown inline-mod-format '" + opt + "'.");
		for (auto &c : p.chains) {
			for (Unit *u : {&c.nterm, &c.cterm}) if (u->named) u->x = MolToSmiles(*fragment(u->structure));
			for (auto &r : c.res) if (r.named) r.x = MolToSmiles(*fragment(r.structure));
		}
		return as_pln(p);
	case 1007: return write_formula(mol_formula(*build(p)), 'H');
	case 1008:
		if (opt != "1" && opt != "3") throw Error("Unknown residue-format '" + opt + "'.");
		return as_pln(p, opt == "3");
	case 1009: case 1010: case 1011: {
		std::string s;
		for (size_t i = 0; i < p.chains.size(); i++) {
			std::string seq = sequence(p.chains[i], false), len = std::to_string(seq.size());
			if (code == 1009) s += ">" + header(p, i) + (p.name.empty() ? "" : " " + p.name) + "\n" + lines60(seq, 60, "", false);
			if (code == 1011) s += (p.name.empty() ? header(p, i) : p.name) + "\n" + lines60(seq, 10, "", true);
			if (code != 1010) continue;
			Protein one;
			one.chains.push_back(p.chains[i]);
			s += "ID   " + header(p, i) + "   Unreviewed;   " + len + " AA.\n" + (p.name.empty() ? "" : "DE   " + p.name + "\n") +
				"SQ   SEQUENCE   " + len + " AA;  " + std::to_string(lround(mass(mol_formula(*build(one)), false))) + " MW;  " +
				crc64(seq) + " CRC64;\n" + lines60(seq, 10, "     ", false) + "//\n";
		}
		return s;
	}
	case 1012:
		for (size_t i = 0; i < p.chains.size(); i++) {
			std::vector<std::string> m;
			for (auto &r : p.chains[i].res)
				m.push_back(r.x.empty() ? std::string(1, r.code) : "[" + (r.dform ? "d" + std::string(1, r.code) : r.x) + "]");
			v.push_back("PEPTIDE" + std::to_string(i + 1) + "{" + join(m, ".") + "}");
		}
		return join(v, "|") + "$$$$V2.0";
	case 1013: {
		auto m = build(p);
		std::vector<std::string> mask = split_top(opt, ',');
		UINT_VECT on;
		for (auto a : m->atoms()) if (std::find(mask.begin(), mask.end(), a->getSymbol()) != mask.end()) on.push_back(a->getIdx());
		if (!on.empty()) MolOps::addHs(*m, false, m->getNumConformers() > 0, &on);
		m->setProp(common_properties::_Name, p.id);
		return molfile(*m);
	}
	case 1014: {
		int n = atoi(opt.c_str());
		if (n <= 0 || std::to_string(n) != opt) throw Error("Bad residues-per-line '" + opt + "'.");
		for (size_t i = 0; i < p.chains.size(); i++)
			for (size_t j = 0; j < p.chains[i].res.size(); j += n) {
				std::string s = std::to_string(i + 1) + "." + std::to_string(j + 1) + " ";
				for (size_t k = j; k < std::min(p.chains[i].res.size(), j + n); k++) s += text(p.chains[i].res[k]);
				v.push_back(s);
			}
		return join(v, "\n");
	}
	case 1015: {
		auto m = build(p);
		if (opt == "SMILES") return MolToSmiles(*m);
		if (!opt.empty()) throw Error("Unknown structure format '" + opt + "'.");
		if (!m->getNumConformers()) RDDepict::compute2DCoords(*m);
		return MolToCXSmiles(*m);
	}
	case 1017: return crc64(unary(t, 1016, ""));
	case 1018:
		for (auto &c : p.chains) v.push_back(chain_pln(c, false));
		std::sort(v.begin(), v.end());
		return join(v, ".");
	case 1019: return crc64(unary(t, 1018, ""));
	case 1020: {
		std::unique_ptr<ExplicitBitVect> fp(MorganFingerprints::getFingerprintAsBitVect(*build(p), 2, 2048));
		std::string hex;
		for (unsigned i = 0; i < 2048; i += 4)
			hex += "0123456789ABCDEF"[fp->getBit(i) * 8 + fp->getBit(i + 1) * 4 + fp->getBit(i + 2) * 2 + fp->getBit(i + 3)];
		return hex;
	}
	case 1021: case 1022: return inchi(*build(p), code == 1022);
	case 1023: return MolToSmiles(*build(p));
	case 1024: return crc64(unary(t, 1023, ""));
	}
	throw Error("Unknown function code " + std::to_string(code) + ".");
}

static void check_name(const std::string &n)
{
	if (n.empty() || n.size() > 40 || n.find_first_of("{}[]().-") != std::string::npos || n == "d" || n == "H" || n == "OH")
		throw Error("'" + n + "' is no usable modification name: 1 to 40 characters, none of {}[]().-, not d, H or OH.");
}

static sqlite3_stmt *&slot(int i)
{
	if (i < 0 || i >= 16) throw Error("No SQL statement slot " + std::to_string(i) + ".");
	return slots[i];
}

static sqlite3_stmt *prepared(int i)
{
	if (!slot(i)) throw Error("SQL statement slot " + std::to_string(i) + " is not prepared.");
	return slot(i);
}

static void sql_check(int rc) { if (rc != SQLITE_OK) throw Error(sqlite3_errmsg(db)); }

extern "C" {

void *LoadLibrary(const char *path) { return dlopen(winpath(S(path)).c_str(), RTLD_NOW); }

const char *PrtxDsk_version_string()
{
	out = std::string("engine stand-in 1.0 (RDKit ") + rdkitVersion + ", SQLite " + sqlite3_libversion() + ")";
	return out.c_str();
}

const char *PrtxDsk_latest_error_message() { return err.c_str(); }

int PrtxDsk_set_license_filename(const char *filename)
{
	err = "The licence file '" + winpath(S(filename)) + "' is refused: this engine stand-in accepts no licence.";
	return 1;
}

int PrtxDsk_set_db_filename(const char *filename, int enable_change_monitor)
{
	return guard([&] {
		for (auto &s : slots) { sqlite3_finalize(s); s = 0; }
		sqlite3_close(db);
		db = 0;
		std::string f = winpath(S(filename));
		if (sqlite3_open_v2(f.c_str(), &db, SQLITE_OPEN_READWRITE, 0)) {
			std::string msg = "Cannot open the modification database '" + f + "': " + sqlite3_errmsg(db);
			sqlite3_close(db);
			db = 0;
			throw Error(msg);
		}
	});
}

int PrtxDsk_unary_protein_func(const char *text, int code, const char *params, const char **res, intptr_t *len)
{
	return guard([&] { give(unary(S(text), code, S(params)), res, len); });
}

int PrtxDsk_binary_protein_func(const char *text1, const char *text2, int code, const char *params, const char **res, intptr_t *len)
{
	return guard([&] {
		if (!S(params).empty()) throw Error("Unknown parameter '" + S(params) + "'.");
		Protein r = parse(S(text2));
		if (code == 3000) {
			Protein p = parse(S(text1));
			bool same = p.chains.size() == r.chains.size();
			for (size_t i = 0; same && i < p.chains.size(); i++) same = p.chains[i].res.size() == r.chains[i].res.size();
			if (!same) throw Error("The protein and the reference differ in their chains or lengths.");
			return give(sites(p, &r, ","), res, len);
		}
		if (code != 3001) throw Error("Unknown function code " + std::to_string(code) + ".");
		for (auto &item : split_top(S(text1), ',')) {
			item = trim(item);
			if (item.empty()) continue;
			size_t colon = item.find(':'), eq = item.find('=');
			if (colon == std::string::npos || eq == std::string::npos || eq < colon) throw Error("Bad derivative item '" + item + "'.");
			size_t ci = atoi(item.c_str()) - 1;
			std::string site = item.substr(colon + 1, eq - colon - 1), value = item.substr(eq + 1);
			if (ci >= r.chains.size()) throw Error("No chain " + item.substr(0, colon) + " in the reference.");
			Chain &c = r.chains[ci];
			if (site == "N" || site == "C") (site == "N" ? c.nterm : c.cterm) = parse_terminal(value, tolower(site[0]), ci + 1);
			else {
				size_t pos = atoi(site.c_str()) - 1;
				std::vector<Unit> u = parse_residues(value, ci + 1);
				if (pos >= c.res.size() || u.size() != 1) throw Error("Bad derivative item '" + item + "'.");
				c.res[pos] = u[0];
			}
		}
		give(as_pln(r), res, len);
	});
}

int PrtxDsk_protein_mw(const char *text, int code, double *result)
{
	return guard([&] {
		if (code < 2000 || code > 2002) throw Error("Unknown function code " + std::to_string(code) + ".");
		Protein p = parse(S(text));
		if (code == 2000 && !p.mol) p = parse(unary(S(text), 1006, ""));
		*result = mass(mol_formula(*build(p)), code == 2002);
	});
}

int PrtxDsk_fingerprint_distance(const char *fp1, const char *fp2, int kind, double *result)
{
	return guard([&] {
		std::string a = S(fp1), b = S(fp2);
		if (kind != 0) throw Error("Unknown distance kind " + std::to_string(kind) + ".");
		if (a.size() != b.size()) throw Error("The fingerprints differ in length.");
		int both = 0, either = 0;
		for (size_t i = 0; i < a.size(); i++) {
			if (!isxdigit(a[i]) || !isxdigit(b[i])) throw Error("A fingerprint is not hex text.");
			int x = std::stoi(a.substr(i, 1), 0, 16), y = std::stoi(b.substr(i, 1), 0, 16);
			both += __builtin_popcount(x & y);
			either += __builtin_popcount(x | y);
		}
		*result = either ? (double)both / either : 0;
	});
}

int PrtxDsk_unary_formula_func(const char *formula, int code, double *result)
{
	return guard([&] {
		if (code != 4000 && code != 4001) throw Error("Unknown function code " + std::to_string(code) + ".");
		*result = mass(parse_formula(S(formula)), code == 4001);
	});
}

int PrtxDsk_binary_formula_func(const char *formula1, const char *formula2, int code, char format, const char **res, intptr_t *len)
{
	return guard([&] {
		Formula f = parse_formula(S(formula1));
		if (code == 5002) {
			std::string m = S(formula2);
			size_t used = 0;
			int k = 0;
			try { k = std::stoi(m, &used); } catch (...) {}
			if (m.empty() || used != m.size()) throw Error("Bad multiplier '" + m + "'.");
			for (auto &e : f) e.second *= k;
		} else if (code == 5000 || code == 5001) {
			for (auto &e : parse_formula(S(formula2))) add_count(f, e.first, code == 5000 ? e.second : -e.second);
		} else throw Error("Unknown function code " + std::to_string(code) + ".");
		give(write_formula(f, format), res, len);
	});
}

int PrtxDsk_formula_element_count(const char *formula, const char *element_symbol, int *result)
{
	return guard([&] {
		std::string el = S(element_symbol);
		atomic_number(el);
		*result = 0;
		for (auto &e : parse_formula(S(formula))) if (e.first == el) *result = e.second;
	});
}

int PrtxDsk_transform_modification_structure(const char *text, const char *atom_list, const char *direction, const char **res, intptr_t *len)
{
	return guard([&] {
		std::string d = S(direction);
		std::istringstream in(S(atom_list));
		std::vector<std::string> els{std::istream_iterator<std::string>(in), std::istream_iterator<std::string>()};
		std::unique_ptr<RWMol> m;
		if (d == "GET") m = fragment(default_structure(S(text)));
		else if (d == "FOR" || d == "BCK") {
			m = fragment(S(text));
			for (auto a : m->atoms()) {
				a->clearProp(common_properties::molFileValue);
				int k = a->getAtomMapNum();
				if (d == "FOR" && !a->getAtomicNum() && k > 0 && k <= (int)els.size()) {
					a->setAtomicNum(atomic_number(els[k - 1]));
					a->setAtomMapNum(0);
				}
				auto el = std::find(els.begin(), els.end(), a->getSymbol());
				if (d == "BCK" && el != els.end()) {
					a->setAtomicNum(0);
					a->setAtomMapNum(el - els.begin() + 1);
				}
			}
		} else throw Error("Unknown transform direction '" + d + "'.");
		give(molfile(*m), res, len);
	});
}

int PrtxDsk_check_modification_data(const char *text, const char *what, char base, double *mw,
	const char **formula, double *mw_delta, const char **formula_delta)
{
	return guard([&] {
		std::string w = S(what), f1, f2;
		if (w == "NAM") check_name(S(text));
		else if (w == "MOD" || w == "TRM" || w == "KEY") {
			auto m = fragment(S(text));
			std::multiset<int> points;
			for (auto a : m->atoms()) if (!a->getAtomicNum()) points.insert(a->getAtomMapNum());
			if (w == "KEY") {
				f1 = MolToSmiles(*m);
				for (auto a : m->atoms()) a->invertChirality();
				f2 = MolToSmiles(*m);
			} else {
				if (w == "TRM" ? points != std::multiset<int>{1} : points != std::multiset<int>{1, 2} && points != std::multiset<int>{1, 2, 3})
					throw Error(w == "TRM" ? "A terminal modification needs exactly one attachment point."
						: "A residue modification needs attachment points 1 and 2, and 3 at most besides.");
				Formula f = mol_formula(*m), b = mol_formula(*fragment(default_structure(std::string(1, w == "TRM" ? tolower(base) : base))));
				*mw = mass(f, false);
				*mw_delta = *mw - mass(b, false);
				f1 = write_formula(f, 'H');
				for (auto &e : b) add_count(f, e.first, -e.second);
				f2 = write_formula(f, 'H');
			}
		} else throw Error("Unknown check '" + w + "'.");
		out = f1;
		out2 = f2;
		*formula = out.c_str();
		*formula_delta = out2.c_str();
	});
}

int PrtxDsk_dupcheck_modification_keys(const char *id_to_exclude, const char *key, const char *extra, char terminal_endpoint,
	const char **duplicate_name, const char **d_form_duplicate_name)
{
	return guard([&] {
		out = query1("select primary_name from modifications where id <> ? and structure_key = ? "
			"and structure_key_unique_extra = ? and terminal_endpoint = ?", {S(id_to_exclude), S(key), S(extra), std::string(1, terminal_endpoint)});
		out2 = query1("select primary_name from modifications where id <> ? and structure_key_dform = ? "
			"and structure_key <> structure_key_dform", {S(id_to_exclude), S(key)});
		*duplicate_name = out.c_str();
		*d_form_duplicate_name = out2.c_str();
	});
}

int PrtxDsk_sql_prepare_statement(int i, const char *sql)
{
	return guard([&] {
		if (!db) throw Error("No modification database is open.");
		sqlite3_finalize(slot(i));
		slot(i) = 0;
		sql_check(sqlite3_prepare_v2(db, S(sql).c_str(), -1, &slot(i), 0));
	});
}

int PrtxDsk_sql_bindstring(int i, int n, const char *value)
{
	return guard([&] { sql_check(sqlite3_bind_text(prepared(i), n, S(value).c_str(), -1, SQLITE_TRANSIENT)); });
}

int PrtxDsk_sql_binddouble(int i, int n, double value)
{
	return guard([&] { sql_check(sqlite3_bind_double(prepared(i), n, value)); });
}

int PrtxDsk_sql_exec_dml(int i)
{
	return guard([&] {
		int rc;
		while ((rc = sqlite3_step(prepared(i))) == SQLITE_ROW) {}
		std::string msg = sqlite3_errmsg(db);
		sqlite3_reset(prepared(i));
		if (rc != SQLITE_DONE) throw Error(msg);
	});
}

int PrtxDsk_sql_exec_select(int i) { return guard([&] { sqlite3_reset(prepared(i)); }); }

int PrtxDsk_sql_nextrecord(int i, int *result)
{
	return guard([&] {
		int rc = sqlite3_step(prepared(i));
		if (rc != SQLITE_ROW && rc != SQLITE_DONE) throw Error(sqlite3_errmsg(db));
		*result = rc == SQLITE_ROW;
	});
}

int PrtxDsk_sql_getstring(int i, int field, const char **res, intptr_t *len)
{
	return guard([&] {
		const unsigned char *s = sqlite3_column_text(prepared(i), field);
		give(s ? (const char *)s : "", res, len);
	});
}

int PrtxDsk_sql_getdouble(int i, int field, double *result)
{
	return guard([&] { *result = sqlite3_column_double(prepared(i), field); });
}

int PrtxDsk_sql_close_select(int i) { return guard([&] { sqlite3_reset(prepared(i)); }); }

}
