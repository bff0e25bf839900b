-- The engine stand-in's modification database: the tables ServerBackend reads and writes, no rows.
create table modifications (
	id text primary key,
	primary_name text not null,
	structure text,
	mw real,
	fmla text,
	mw_delta real,
	fmla_delta text,
	structure_key text,
	structure_key_dform text,
	structure_key_unique_extra text,
	residue_code text,
	terminal_endpoint text,
	is_enabled text not null default 'Y'
);
create table alt_mod_names (
	modification_id text references modifications (id),
	alternative_name text,
	transform text
);
