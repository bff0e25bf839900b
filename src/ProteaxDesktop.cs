/*
 * Wraps a native protein and chemistry library in one C# class. The constructor loads the DLL from
 * a directory named by an environment variable and then registers the license and database files.
 * Each public method forwards its arguments to one exported function, usually with a fixed
 * function code. Each wrapper takes the static mutex, makes one native call, and turns a nonzero
 * return code into an exception carrying the library's latest error message. Any returned ANSI
 * string pointer is copied into a managed string before the lock is released. The mutex is static,
 * so every instance in the process shares it and only one thread at a time is inside the library
 * through this class.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;



namespace Talritia
{
	/// <summary>
	/// Constructing an instance changes shared native state: it loads the library and registers
	/// both file names. A second instance repeats the load and both registrations under the same
	/// lock, so instances are not independent of each other.
	/// </summary>
	public class ProteaxDesktop

	{

		//
		//## type definitions

		//mutex lock that serializes all calls into the native library
		private static Mutex mutex = new Mutex();

		//public mutex lock exposed so that both Proteax Desktop Class and
		//SQL database Class can use the same mutex lock.
		//
		//This is important because the libraries Desktop is a native Delphi
		//DLL wrapper for that must be accessed by one thread at a time,
		//and so is the SQLITE database file that is there accessed.
		public static Mutex sql_mutex = new Mutex();

		/// <summary>
		/// Every wrapped native call reports success as 0. check_return_code treats any other
		/// value, positive or negative, as failure and throws.
		/// </summary>
		private const int RETURN_CODE_SUCCESS = 0;
		/// <summary>
		/// Read on each constructor call. If the variable is unset or empty, the home prefix is
		/// empty, so the DLL, license and database paths all stay relative instead of rooted in an
		/// install directory.
		/// </summary>
		private const string PROTEAX_ENV_VAR = "PROTEAX_DESKTOP_5_HOME";
		/// <summary>
		/// The same file name appears in every DllImport below. The constructor joins it to the
		/// home and bit-width subdirectory: in a 64-bit process, C:\pxd gives
		/// C:\pxd\bin\windows\x86_64\proteax_desktop.5.dll.
		/// </summary>
		private const string PROTEAX_DLL_NAME = "proteax_desktop.5.dll";
		/// <summary>
		/// Used when IntPtr.Size is 4, that is, in a 32-bit process. The DLL loaded must match the
		/// process bit width, or LoadLibrary fails.
		/// </summary>
		private const string BIN_SUBDIR_32 = @"bin\windows\x86\";	//[sic]
		private const string BIN_SUBDIR_64 = @"bin\windows\x86_64\";	//[sic]

		/// <summary>
		/// Joined to the home prefix with no further check, so the license file is expected
		/// directly in the home directory.
		/// </summary>
		private const string DEFAULT_LICENSE_FILENAME = "proteax_desktop.license";
		/// <summary>
		/// Also joined to the home prefix, which puts the database in a db subfolder beside the
		/// license file.
		/// </summary>
		private const string DEFAULT_DB_FILENAME = @"db\proteax_desktop_mod_db.database";

		//
		//## C# library wrap-around for Windows 
		//

		[DllImport ("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Auto, SetLastError = true)]
		internal extern static IntPtr LoadLibrary (string lpFileName);
		/// <summary>
		/// Returns a pointer to an ANSI string, not a status code, and takes no lock of its own.
		/// version() wraps it with the mutex.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", EntryPoint = "PrtxDsk_version_string", CallingConvention = CallingConvention.Cdecl)]
		internal extern static IntPtr PrtxDsk_version_string ();
		/// <summary>
		/// Read only inside check_return_code. That runs while the calling wrapper still holds the
		/// mutex, so the message belongs to the call that just failed and not to another thread's
		/// call.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", EntryPoint = "PrtxDsk_latest_error_message", CallingConvention = CallingConvention.Cdecl)]
		internal extern static IntPtr PrtxDsk_latest_error_message ();

		//
		//## Proteax Desktop general interface 
		//

		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_set_license_filename (string filename);
		/// <summary>
		/// The bool is marshaled by default as a 4-byte Win32 BOOL. The constructor always passes
		/// true here.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_set_db_filename (string filename, bool enable_change_monitor);


		//
		//## Proteax Desktop API

		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_unary_protein_func
			(string protein_text_or_molfile, int function_code, string parameters, ref IntPtr result, ref IntPtr result_len);


		//	PROTEIN-VALUED RESULTS

		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_binary_protein_func
			(string protein_text_or_molfile1, string protein_text_or_molfile2, int function_code, string parameters, ref IntPtr result, ref IntPtr result_len);


		//	FLOAT-VALUED RESULTS

		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_protein_mw ( string protein_text, int function_code, ref double result);

		/// <summary>
		/// Only tanimoto_score calls this export, and it always passes distance_kind 0.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_fingerprint_distance (string fingerprint1, string fingerprint2, int distance_kind, ref double result);

		/// <summary>
		/// The mass is written through the ref double. The wrappers start that value at 0 and pass
		/// function code 4000 or 4001.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_unary_formula_func (string formula, int function_code, ref double result);


		//
		//## Chem formula functions

		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_binary_formula_func (string formula1, string formula2, int function_code, char result_format, ref IntPtr result, ref IntPtr result_len);

		/// <summary>
		/// The count comes back through a ref int rather than as the return value, which is kept
		/// for the status code.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_formula_element_count (string formula, string element_symbol, ref int result);

		/// <summary>
		/// The library reports a length through result_len, but transform_modification_structure
		/// reads the string only up to its first NUL.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_transform_modification_structure (string molfile, string atom_list, string xform_direction, ref IntPtr result, ref IntPtr result_len);


		//
		//## Proteax Desktop ModSpeq feature access

		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_check_modification_data
			(string molfile_or_modname, string what_to_check, char structure_base, ref double mw, ref IntPtr formula, ref double mw_delta, ref IntPtr formula_delta);

		/// <summary>
		/// Both duplicate names come back as string pointers. A pointer left at zero becomes a null
		/// string in dupcheck_modification_keys.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_dupcheck_modification_keys (string id_to_exclude, string structure_key, string unique_extra_key,
			char terminal_endpoint, ref IntPtr duplicate_name, ref IntPtr d_form_duplicate_name);


		//
		//## Proteax Desktop SQLITE access

		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_sql_prepare_statement (int stmt_index, string sql);
		/// <summary>
		/// The caller picks the statement slot as an integer index; no handle comes back from the
		/// library. Every SQL wrapper passes that index through unchanged.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_sql_bindstring (int stmt_index, int var_number, string value);
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_sql_binddouble (int stmt_index, int var_number, double value);

		/// <summary>
		/// Has the same signature as sql_exec_select. The two differ only in the export they reach.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_sql_exec_dml (int stmt_index);

		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_sql_exec_select (int stmt_index);
		/// <summary>
		/// The ref bool is marshaled as a 4-byte Win32 BOOL by default, matching the local flag in
		/// sql_nextrecord.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_sql_nextrecord (int stmt_index, ref bool result);
		/// <summary>
		/// Returns both a pointer and a length. sql_getstring ignores the length.
		/// </summary>
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_sql_getstring (int stmt_index, int field_index, ref IntPtr result, ref IntPtr result_len);
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_sql_getdouble (int stmt_index, int field_index, ref double result);
		[DllImport ("proteax_desktop.5.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal extern static int PrtxDsk_sql_close_select (int stmt_index);



		//## class constructor

		public ProteaxDesktop ()
		{
			// A null result from GetEnvironmentVariable becomes an empty string, so the Length and
			// EndsWith checks below never see null.
			String pxd_home = System.Environment.GetEnvironmentVariable (PROTEAX_ENV_VAR) ?? "";
			
			// A trailing backslash is added only to a non-empty home: C:\pxd becomes C:\pxd\, and
			// C:\pxd\ stays as it is. An empty home stays empty, so the paths remain relative
			// rather than starting at a bare backslash.
			if (pxd_home.Length > 0 && !pxd_home.EndsWith("\\")) pxd_home = pxd_home + "\\";
			String dll_path = pxd_home;
			// IntPtr.Size gives the process bit width: 4 selects the x86 folder and 8 the x86_64
			// folder.
			if (IntPtr.Size == 4) dll_path = dll_path + BIN_SUBDIR_32;
			if (IntPtr.Size == 8) dll_path = dll_path + BIN_SUBDIR_64;

			// Loading from the full path first means the later DllImport calls, which name only
			// proteax_desktop.5.dll, bind to this already loaded module instead of searching the
			// default DLL paths.
			IntPtr ptr = LoadLibrary (dll_path + PROTEAX_DLL_NAME);
			// A zero handle means the load failed, and any value below 32 is treated the same way.
			// The code goes straight to building an exception.
			if (ptr.ToInt64 () < 32) { // see: https://msdn.microsoft.com/en-us/library/windows/desktop/ms684175(v=vs.85).aspx
				try {
					// The Win32Exception is thrown and caught only to turn the last error code
					// into readable text. That code is kept because SetLastError is true on
					// LoadLibrary. The outer exception then carries that text together with the
					// exact path that was tried.
					throw new Win32Exception (Marshal.GetLastWin32Error ());
				} catch (Exception e) {
					throw new Exception ("Unable to load Proteax Desktop library; attempting to load '" + dll_path + PROTEAX_DLL_NAME + "':\n" + e);
				}
			}
			// The license and database are set right after the load, under the same lock as every
			// other engine call. Either call throws if the engine rejects the file.
			mutex.WaitOne ();
			// Taking the lock here stops the registration from overlapping calls made through
			// another instance that is already in use.
			try {
				// The license is registered before the database. If the engine rejects the
				// license, the exception skips the database call, and finally still releases the
				// lock.
				check_return_code (PrtxDsk_set_license_filename (pxd_home + DEFAULT_LICENSE_FILENAME));
				// Passes true for enable_change_monitor, the only value this class ever uses.
				check_return_code (PrtxDsk_set_db_filename (pxd_home + DEFAULT_DB_FILENAME, true));
			} finally {
				mutex.ReleaseMutex();
			}
		}



		//## reference methods

		private void check_return_code (int i) { if (i != RETURN_CODE_SUCCESS) throw new Exception (Marshal.PtrToStringAnsi (PrtxDsk_latest_error_message ())); }


		//
		//## public ProteaxDesktop methods

		public string transform_modification_structure (string molfile, string atom_list, string xform_direction) {
			// This pattern is shared by every string-returning wrapper. It locks, starts both out
			// pointers at zero, calls the export, throws on a nonzero code, and copies the string
			// while the lock is still held. finally releases the mutex on both success and
			// exception, so one failing call does not block every later caller.
			mutex.WaitOne ();
			try {

				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_transform_modification_structure (molfile, atom_list, xform_direction, ref PointerToReturned, ref PointerToReturnedLength));
				// PtrToStringAnsi copies up to the first NUL and returns null for a zero pointer.
				// The length the library reported is not used.
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Returns four values through out parameters. The two masses are passed straight to the
		/// library as ref, and the two formula pointers are turned into strings after a successful
		/// call.
		/// </summary>
		public void check_modification_data (string molfile_or_modname, string what_to_check, char structure_base,
			out double mw, out string formula, out double mw_delta, out string formula_delta) {
			mutex.WaitOne ();
			try {
				// An out parameter must be assigned before it can be passed on by ref, so both
				// masses start at 0 and the library then overwrites them.
				mw = 0;
				IntPtr formula_ptr = IntPtr.Zero;
				mw_delta = 0;
				IntPtr formula_delta_ptr = IntPtr.Zero;
				check_return_code (PrtxDsk_check_modification_data (molfile_or_modname, what_to_check, structure_base, ref mw, ref formula_ptr, ref mw_delta, ref formula_delta_ptr));
				// If the library leaves either formula pointer at zero, that output is null, not
				// an empty string.
				formula = Marshal.PtrToStringAnsi (formula_ptr);
				formula_delta = Marshal.PtrToStringAnsi (formula_delta_ptr);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Returns two names through out strings. Each is null when the library leaves its pointer
		/// at zero, so callers must check for null before using the text.
		/// </summary>
		public void dupcheck_modification_keys (string id_to_exclude, string structure_key, string unique_extra_key,
			char terminal_endpoint, out string duplicate_name, out string d_form_duplicate_name) {
			mutex.WaitOne ();
			try {
				IntPtr duplicate_name_ptr = IntPtr.Zero;
				IntPtr d_form_duplicate_name_ptr = IntPtr.Zero;
				// id_to_exclude, the two keys and terminal_endpoint go to the library unchanged.
				// The char is marshaled as one ANSI byte.
				check_return_code (PrtxDsk_dupcheck_modification_keys (id_to_exclude, structure_key, unique_extra_key,
					terminal_endpoint, ref duplicate_name_ptr, ref d_form_duplicate_name_ptr));
				duplicate_name = Marshal.PtrToStringAnsi (duplicate_name_ptr);
				d_form_duplicate_name = Marshal.PtrToStringAnsi (d_form_duplicate_name_ptr);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Each SQL wrapper holds the lock for its single native call only. Nothing here keeps the
		/// lock across a prepare, bind, execute and read sequence on one statement index, so a
		/// caller that needs those steps together has to arrange that itself.
		/// </summary>
		public void sql_prepare_statement (int stmt_index, string sql) { mutex.WaitOne ();
			try { check_return_code (PrtxDsk_sql_prepare_statement (stmt_index, sql)); } finally {
				mutex.ReleaseMutex();
			} }
		public void sql_bindstring (int stmt_index, int var_number, string value) { mutex.WaitOne ();
			try { check_return_code (PrtxDsk_sql_bindstring (stmt_index, var_number, value)); } finally {
				mutex.ReleaseMutex();
			} }
		public void sql_binddouble (int stmt_index, int var_number, double value) { mutex.WaitOne ();
			try { check_return_code (PrtxDsk_sql_binddouble (stmt_index, var_number, value)); } finally {
				mutex.ReleaseMutex();
			} }
		/// <summary>
		/// This execute entry point returns nothing. A query run through sql_exec_select is read
		/// back with sql_nextrecord and the field getters.
		/// </summary>
		public void sql_exec_dml (int stmt_index) { mutex.WaitOne ();
			try { check_return_code (PrtxDsk_sql_exec_dml (stmt_index)); } finally {
				mutex.ReleaseMutex();
			} }
		public void sql_exec_select (int stmt_index) { mutex.WaitOne ();
			try { check_return_code (PrtxDsk_sql_exec_select (stmt_index)); } finally {
				mutex.ReleaseMutex();
			} }
		/// <summary>
		/// Returns the library's flag for whether a row is available. The flag starts false, so the
		/// result is false if the library succeeds without setting it.
		/// </summary>
		public bool sql_nextrecord (int stmt_index) {
			mutex.WaitOne ();
			try {
				bool next_rec = false;
				check_return_code (PrtxDsk_sql_nextrecord (stmt_index, ref next_rec));
				return next_rec;
			} finally {
				mutex.ReleaseMutex();
			}
		}
		/// <summary>
		/// The reported length is ignored and the text is read up to its first NUL. A zero pointer
		/// gives null rather than an empty string.
		/// </summary>
		public string sql_getstring (int stmt_index, int field_index) {
			mutex.WaitOne ();
			try {
				IntPtr result = IntPtr.Zero;
				IntPtr DontCareResultLength = IntPtr.Zero;
				check_return_code (PrtxDsk_sql_getstring (stmt_index, field_index, ref result, ref DontCareResultLength));
				return Marshal.PtrToStringAnsi (result);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		/// <summary>
		/// result starts at 0, so 0 comes back if the call succeeds without writing a value.
		/// </summary>
		public double sql_getdouble (int stmt_index, int field_index) {
			mutex.WaitOne ();
			try {
				double result = 0;
				check_return_code (PrtxDsk_sql_getdouble (stmt_index, field_index, ref result));
				return result;
			} finally {
				mutex.ReleaseMutex();
			}
		}
		/// <summary>
		/// Releases the select on this index. It goes through check_return_code like the other SQL
		/// calls, so a failure here also throws.
		/// </summary>
		public void sql_close_select (int stmt_index) { mutex.WaitOne ();
			try { check_return_code (PrtxDsk_sql_close_select (stmt_index)); } finally {
				mutex.ReleaseMutex();
			} }



		/// <summary>
		/// The only public wrapper that skips check_return_code, because the version export returns
		/// a pointer rather than a status code. A zero pointer would yield null.
		/// </summary>
		public string version ()
		{ 
			mutex.WaitOne ();
			try {
				return Marshal.PtrToStringAnsi (PrtxDsk_version_string ());
			} finally {
				mutex.ReleaseMutex();
			}
		}


		//	PROTEIN-VALUED RESULTS


		// simple sequence functions

		public string format (string protein_text_or_molfile)
		{ 
			// Function code 1000 selects the operation inside the shared unary export, and an
			// empty parameter string is passed. Most wrappers down to inchi_key differ only in
			// their code and parameter string. Adding one means copying this body and changing
			// those two values.
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1000, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		public string id (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				// Code 1001. Each wrapper in this group must keep a code distinct from the others,
				// since the export has no other way to tell the operations apart.
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1001, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string name (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1002, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string full_sequence (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1003, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string modifications (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1004, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// The caller's inline_mod_format goes into the parameter slot under code 1005.
		/// </summary>
		public string inline_mods (string protein_text_or_molfile, string inline_mod_format)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1005, inline_mod_format, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		/// <summary>
		/// Same code 1005 with an empty format, so inline_mods(p) behaves exactly like
		/// inline_mods(p, "").
		/// </summary>
		public string inline_mods (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1005, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}


		public string sequence (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1006, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string formula (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1007, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// output_options fills the parameter slot under code 1008.
		/// </summary>
		public string as_pln (string protein_text_or_molfile, string output_options)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1008, output_options, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		/// <summary>
		/// Equivalent to as_pln(p, ""), with the same code 1008.
		/// </summary>
		public string as_pln (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1008, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}


		public string as_fasta (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1009, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Like as_pln: the two overloads share code 1010, and the shorter one sends an empty
		/// options string.
		/// </summary>
		public string as_uniprot (string protein_text_or_molfile, string output_options)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1010, output_options, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string as_uniprot (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1010, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}


		/// <summary>
		/// Code 1011. The shorter overload below passes an empty options string.
		/// </summary>
		public string as_gpmaw (string protein_text_or_molfile, string output_options)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1011, output_options, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string as_gpmaw (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1011, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string as_helm (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1012, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// molfile_options goes in the parameter slot under code 1013. The one-argument overload
		/// sends an empty string instead.
		/// </summary>
		public string as_molfile (string protein_text_or_molfile, string molfile_options)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1013, molfile_options, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string as_molfile (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1013, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// residues_per_line is sent as decimal text in the parameter slot, so 40 becomes "40".
		/// </summary>
		public string seq_render_info (string protein_text_or_molfile, int residues_per_line)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1014, residues_per_line.ToString(), ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string seq_render_info (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				// Hard-codes "20", so seq_render_info(p) equals seq_render_info(p, 20).
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1014, "20", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// structure_format fills the parameter slot under code 1015. Without it, the overload
		/// below sends an empty string.
		/// </summary>
		public string mol_render_info (string protein_text_or_molfile, string structure_format)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1015, structure_format, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string mol_render_info (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1015, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}


		// chksum functions

		public string norm_sequence (string protein_text_or_molfile)
		{ 
			// Codes 1016 to 1019 come in pairs: each normalized text is followed by its checksum
			// variant at the next code.
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1016, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string norm_sequence_chksum (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1017, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		public string norm_protein (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1018, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string norm_protein_chksum (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1019, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}

		public string protein_key (string protein_text_or_molfile)
		{ 
			// Codes 1023 and 1024 come before the fingerprint and InChI wrappers, which use 1020
			// to 1022. Match each wrapper to its code, not to its position in the file.
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1023, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string protein_key_chksum (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1024, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
			

		public string sequence_fingerprint (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1020, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string inchi_string (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1021, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string inchi_key (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_unary_protein_func (protein_text_or_molfile, 1022, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}


		//	FLOAT-VALUED RESULTS


		public double full_sequence_mw (string protein_text_or_molfile)
		{ 
			// Mass results use a separate export that writes a double through ref. Codes 2000 to
			// 2002 pick the variant, and result starts at 0 so an unwritten value reads as 0.
			mutex.WaitOne ();
			try {
				double result = 0;
				check_return_code (PrtxDsk_protein_mw (protein_text_or_molfile, 2000, ref result));
				return result;
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public double mw_avg (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				double result = 0;
				// Code 2001. It differs from full_sequence_mw and mw_mono only in this number.
				check_return_code (PrtxDsk_protein_mw (protein_text_or_molfile, 2001, ref result));
				return result;
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public double mw_mono (string protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				double result = 0;
				check_return_code (PrtxDsk_protein_mw (protein_text_or_molfile, 2002, ref result));
				return result;
			} finally {
				mutex.ReleaseMutex();
			}
		}

		//	PROTEIN-VALUED RESULTS


		public string dernot_diff (string protein_text_or_molfile, string ref_protein_text_or_molfile, string diff_format)
		{ 
			// The binary export takes two inputs and an option string. The second input is the
			// reference protein, and diff_format fills the option slot under code 3000.
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				check_return_code (PrtxDsk_binary_protein_func (protein_text_or_molfile, ref_protein_text_or_molfile, 3000, diff_format, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string dernot_diff (string protein_text_or_molfile, string ref_protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				// Same code 3000 with an empty diff_format.
				check_return_code (PrtxDsk_binary_protein_func (protein_text_or_molfile, ref_protein_text_or_molfile, 3000, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string dernot_applied (string dernot_expression, string ref_protein_text_or_molfile)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				// The expression takes the first input slot, where dernot_diff puts the protein,
				// and no option string is sent, under code 3001.
				check_return_code (PrtxDsk_binary_protein_func (dernot_expression, ref_protein_text_or_molfile, 3001, "", ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}


		//	FLOAT-VALUED RESULTS


		public double tanimoto_score (string fingerprint1, string fingerprint2)
		{ 
			mutex.WaitOne ();
			try {
				double result = 0;
				// distance_kind 0 is the only kind this class ever requests. result starts at 0
				// before the library writes the score.
				check_return_code (PrtxDsk_fingerprint_distance (fingerprint1, fingerprint2, 0, ref result));
				return result;
			} finally {
				mutex.ReleaseMutex();
			}
		}


		public double formula_mass_avg (string formula)
		{ 
			mutex.WaitOne ();
			try {
				double result = 0;
				// Codes 4000 and 4001 reach the formula export and return a mass for the formula
				// text. result starts at 0.
				check_return_code (PrtxDsk_unary_formula_func (formula, 4000, ref result));
				return result;
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public double formula_mass_mono (string formula)
		{ 
			mutex.WaitOne ();
			try {
				double result = 0;
				check_return_code (PrtxDsk_unary_formula_func (formula, 4001, ref result));
				return result;
			} finally {
				mutex.ReleaseMutex();
			}
		}


		//
		//## Chem formula functions

		//	FORMULA-VALUED RESULTS


		public string formula_add (string formula1, string formula2, string result_format)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				// Only the first character of result_format is sent, so "ABC" sends 'A'. Null or
				// "" falls back to 'N', the same character the two-argument overload hard-codes.
				char fmtchar = 'N';  if (result_format != null && result_format != "") fmtchar = result_format [0];
				// With CharSet.Ansi the char is marshaled as a single ANSI byte.
				check_return_code (PrtxDsk_binary_formula_func (formula1, formula2, 5000, fmtchar, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string formula_add (string formula1, string formula2)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				// Passing 'N' makes formula_add(a, b) identical to formula_add(a, b, null) and
				// formula_add(a, b, "").
				check_return_code (PrtxDsk_binary_formula_func (formula1, formula2, 5000, 'N', ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string formula_sub (string formula1, string formula2, string result_format)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				// Same first-character rule as formula_add, under code 5001 instead of 5000.
				char fmtchar = 'N';  if (result_format != null && result_format != "") fmtchar = result_format [0];
				check_return_code (PrtxDsk_binary_formula_func (formula1, formula2, 5001, fmtchar, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string formula_sub (string formula1, string formula2)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				// Defaults to 'N', matching formula_sub called with a null or empty result_format.
				check_return_code (PrtxDsk_binary_formula_func (formula1, formula2, 5001, 'N', ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}


		public string formula_mult (string formula, int multiplier, string result_format)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				char fmtchar = 'N';  if (result_format != null && result_format != "") fmtchar = result_format [0];
				// The multiplier travels as text in the second formula argument, so 3 becomes "3".
				// This lets the binary formula export be reused under code 5002.
				check_return_code (PrtxDsk_binary_formula_func (formula, multiplier.ToString(), 5002, fmtchar, ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}
		public string formula_mult (string formula, int multiplier)
		{ 
			mutex.WaitOne ();
			try {
				
				IntPtr PointerToReturned = IntPtr.Zero;
				IntPtr PointerToReturnedLength = IntPtr.Zero;
				// Same as formula_mult(formula, multiplier, null): the format character defaults
				// to 'N'.
				check_return_code (PrtxDsk_binary_formula_func (formula, multiplier.ToString(), 5002, 'N', ref PointerToReturned, ref PointerToReturnedLength));
				return Marshal.PtrToStringAnsi (PointerToReturned);
			} finally {
				mutex.ReleaseMutex();
			}
		}


		public int formula_element_count (string formula, string element_symbol)
		{ 
			mutex.WaitOne ();
			try {
				int result = 0;
				// The count comes back through a ref int that starts at 0, so 0 is returned if the
				// library succeeds without writing it.
				check_return_code (PrtxDsk_formula_element_count (formula, element_symbol, ref result));
				return result;
			} finally {
				mutex.ReleaseMutex();
			}
		}



	}
}
