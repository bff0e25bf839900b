/*
 * Serves HTTP requests for a protein editor by passing their parameters to one shared
 * ProteaxDesktop toolkit instance and writing the result back as plain text. ProcessRequest makes
 * sure that instance exists, then chooses a handler by the last segment of the request URL. Each
 * handler turns off caching, reads its parameters through getParam from the query string (GET) or
 * the form (POST), calls the toolkit, and writes the text. Any exception inside a handler becomes
 * a 500 response whose body is the exception message. Handlers that query or change the
 * modifications database hold ProteaxDesktop.sql_mutex for all of their statement work.
 */
using System;
using System.Web;

namespace Talritia.PlnEditor
{
 public class ServerBackend : IHttpHandler
 {
    /// <summary>
    /// Names the environment variable that ensure_proteax_desktop_instance fills in when the
    /// process has no value for it.
    /// </summary>
    private const string PROTEAX_DESKTOP_ENV_VAR = "PROTEAX_DESKTOP_5_HOME";
    /// <summary>
    /// Default home folder, written to the environment variable only when that variable is not
    /// already set.
    /// </summary>
    private const string STATIC_PROTEAX_DESKTOP_HOME = @"C:\ProteaxDesktop_2.2\";
    /// <summary>
    /// Atom list passed to transform_modification_structure by get_mod_structure and
    /// register_mod_structure.
    /// </summary>
    private const string DEFAULT_XFORM_ATOM_LIST = "Lu Lr Tm";
    
    /// <summary>
    /// Static, so one toolkit instance serves every request and every handler instance; IsReusable
    /// returning false means ASP.NET can build a new handler per request, and this field outlives
    /// those instances.
    /// </summary>
    private static ProteaxDesktop prtx = null;
    private static readonly object prtx_lock = new object();

    /// <summary>
    /// Creates the shared toolkit on first use; every request runs this before dispatch, and the
    /// lock stops two first requests from both building one.
    /// </summary>
    private void ensure_proteax_desktop_instance()
    {
        lock (prtx_lock)
        if (prtx == null)
        {
            // The environment variable is only given a default when it is absent, and this happens
            // before the instance is built, so the value is already in place at construction; an
            // existing value is never overwritten.
            if (Environment.GetEnvironmentVariable(PROTEAX_DESKTOP_ENV_VAR) == null)
            Environment.SetEnvironmentVariable(PROTEAX_DESKTOP_ENV_VAR,
                                               STATIC_PROTEAX_DESKTOP_HOME);
            prtx = new ProteaxDesktop();
        }
    }

    /// <summary>
    /// Shared first step of every handler: plain-text output plus headers that ask clients and
    /// proxies not to cache the answer.
    /// </summary>
    private void init_nocached_request(HttpContext context)
    {
        context.Response.ContentType = "text/plain";
        context.Response.AppendHeader("Cache-Control", 
                                      "no-store, no-cache, must-revalidate");
        context.Response.AppendHeader("Pragma", "no-cache");
    }
    
    /// <summary>
    /// Status 500 with the bare exception message as the body; headers set earlier by
    /// init_nocached_request are left as they are.
    /// </summary>
    private void output_server_error(HttpContext context, Exception e)
    {
        context.Response.ContentType = "text/plain";
        context.Response.StatusCode = 500;
        context.Response.Write(e.Message);
    }

    /// <summary>
    /// Whitelist for proteax_api: a name must appear here before reflection looks it up, so a
    /// client cannot call toolkit methods outside this list even if they are public.
    /// </summary>
    private static string[] ALLOWED_API_FUNCTION_NAMES =
    { "version", "format", "id", "name", "full_sequence",
      "modifications", "inline_mods", "sequence",
      "formula",
      "as_pln", "as_fasta", "as_uniprot",
      "as_gpmaw", "as_helm", "as_molfile",
      "seq_render_info", "mol_render_info",
      "norm_sequence", "norm_sequence_chksum",
      "norm_protein", "norm_protein_chksum",
      "protein_key", "protein_key_chksum", "sequence_fingerprint",
      "inchi_string", "inchi_key",
      "full_sequence_mw",
      "mw_avg", "mw_mono",
      "dernot_diff", "dernot_applied", "tanimoto_score",
      "formula_mass_avg", "formula_mass_mono",
      "formula_add", "formula_sub", "formula_mult",
      "formula_element_count"
    };
    
    /// <summary>
    /// Generic entry point: function_name chooses a toolkit method and p1..p3 supply up to three
    /// arguments; the overload is picked by how many arguments are non-empty, counted from the end.
    /// </summary>
    private void proteax_api(HttpContext context)
    {
        init_nocached_request(context);
        context.Response.ContentType = "text/plain";
        
        try
        {
            string function_name = getParam(context, "function_name");
            string[] P = new string[] {
              getParam(context, "p1"),
              getParam(context, "p2"),
              getParam(context, "p3")
            };
            // Drops trailing empty parameters only. Example: p1="x", p2="", p3="" gives p_cnt=1;
            // p1="", p2="y", p3="" gives p_cnt=2, with an empty string passed as the first
            // argument.
            int p_cnt = 3;
            for (int i = p_cnt - 1; i >= 0; i--)
            {
                if (P[i] != "") break;
                p_cnt--;
            }
            
            bool found = false;
            for (int f = 0; f < ALLOWED_API_FUNCTION_NAMES.Length; f++)
            {
                if (function_name == ALLOWED_API_FUNCTION_NAMES[f])
                {
                    found = true;
                    break;
                }
            }
            if (!found)
                throw new Exception("Unsupported Proteax method '" + 
                                    function_name + "'.");

            // Takes the first public method whose name and parameter count both match; the
            // parameter types play no part in the choice.
            System.Reflection.MethodInfo[] methods = prtx.GetType().GetMethods();
            System.Reflection.MethodInfo method_info = null;
            for (int m = 0; m < methods.Length; m++)
            {
                if (
                     methods[m].Name == function_name && 
                     methods[m].GetParameters().Length == p_cnt
                   )
                {
                    method_info = methods[m];
                    break;
                }
            }
            
            if (method_info == null)
                throw new Exception(
                 "There is no version of the Proteax method '" + function_name
                   + "' that takes " + p_cnt.ToString() + " parameters.");
            
            // An int parameter is parsed from the text and every other parameter gets the raw
            // string, so a non-numeric or empty value for an int parameter throws and becomes a
            // 500.
            object[] args = new object[p_cnt];
            for (int i = 0; i < p_cnt; i++)
            {
                if (
                     method_info.GetParameters()[i]
                                .ParameterType.UnderlyingSystemType.Name == "Int32"
                   )
                {
                    args[i] = Int32.Parse(P[i]);
                }
                else
                {
                    args[i] = P[i];
                }
            }
            
            string o = "";
            try
            {
                object c = method_info.Invoke(prtx, args);
                // double and int results are formatted with the invariant culture so the decimal
                // separator does not depend on the server locale; any other result is cast to
                // string, and a non-string result makes that cast throw.
                if (c is double)
                    o =
                      ((double)c).ToString(
                           System.Globalization.CultureInfo.InvariantCulture
                      );
                else
                if (c is int)
                    o =
                      ((int)c).ToString(
                           System.Globalization.CultureInfo.InvariantCulture
                      );
                else
                    o = (string)c;
            }
            catch (Exception e)
            {
                // Invoke wraps the toolkit's own exception in a TargetInvocationException, so the
                // inner message is what's useful to the client. An exception raised by Invoke
                // itself, or by the cast, has no inner exception and is passed on as it is.
                throw new Exception((e.InnerException ?? e).Message);
            }
            context.Response.Write(o);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
    }

    /// <summary>
    /// Returns "" for a missing parameter, so callers test for "" rather than null; request methods
    /// other than GET and POST throw, which the calling handler turns into a 500.
    /// </summary>
    private string getParam(HttpContext context, string paramName)
    {
        string param;
        if (context.Request.HttpMethod == "GET")
            param = context.Request.QueryString.Get(paramName);
        else
        if (context.Request.HttpMethod == "POST")
            param = context.Request.Form.Get(paramName);
        else
            throw new Exception("Unsupported request method '" +
                                context.Request.HttpMethod + "'.");
        if (param == null) return "";
        return param;
    }

    /// <summary>
    /// Without a mask the one-argument overload is used; with one, the mask is passed as an
    /// "explicit-hydrogen-mask=" option string.
    /// </summary>
    [Obsolete("as_molfile() is deprecated, please use the generic proteax_api() call instead.")]
    private void as_molfile(HttpContext context)
    {
        init_nocached_request(context);
        context.Response.ContentType = "text/plain";
        
        try
        {
            string protein_text = getParam(context, "protein_text");
            string explicit_hydrogen_mask = getParam(context, "explicit_hydrogen_mask");
            string m;
            if (explicit_hydrogen_mask == "")
                m = prtx.as_molfile(protein_text);
            else
                m = prtx.as_molfile(protein_text, "explicit-hydrogen-mask=" + explicit_hydrogen_mask);
            context.Response.Write(m);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
    }

    /// <summary>
    /// An empty residue_format picks the one-argument overload; otherwise the format goes in as a
    /// "residue-format=" option.
    /// </summary>
    [Obsolete("as_pln() is deprecated, please use the generic proteax_api() call instead.")]
    private void as_pln(HttpContext context)
    {
        init_nocached_request(context);
        context.Response.ContentType = "text/plain";
        
        try
        {
            string protein_text = getParam(context, "protein_text");
            string residue_format = getParam(context, "residue_format");
            string p;
            if (residue_format == "")
                p = prtx.as_pln(protein_text);
            else
                p = prtx.as_pln(protein_text, "residue-format=" + residue_format);
            context.Response.Write(p);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
    }

    /// <summary>
    /// An empty inline_mod_format picks the one-argument overload; otherwise it goes in as an
    /// "inline-mod-format=" option.
    /// </summary>
    [Obsolete("inline_mods() is deprecated, please use the generic proteax_api() call instead.")]
    private void inline_mods(HttpContext context)
    {
        init_nocached_request(context);
        context.Response.ContentType = "text/plain";
        
        try
        {
            string protein_text = getParam(context, "protein_text");
            string inline_mod_format = getParam(context, "inline_mod_format");
            string m;
            if (inline_mod_format == "")
                m = prtx.inline_mods(protein_text);
            else
                m = prtx.inline_mods(protein_text, "inline-mod-format=" + inline_mod_format);
            context.Response.Write(m);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
    }

    /// <summary>
    /// Takes three parameters and passes all of them, diff_format included, even when it is empty.
    /// </summary>
    [Obsolete("dernot_diff() is deprecated, please use the generic proteax_api() call instead.")]
    private void dernot_diff(HttpContext context)
    {
        init_nocached_request(context);
        context.Response.ContentType = "text/plain";
        
        try
        {
            string new_form = getParam(context, "protein_text");
            string ref_form = getParam(context, "ref_protein_text");
            string diff_format_param = getParam(context, "diff_format");
            string info = prtx.dernot_diff(new_form, ref_form, diff_format_param);
            context.Response.Write(info);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
    }

    /// <summary>
    /// Applies dernot_expression to the reference protein and returns the resulting text unchanged.
    /// </summary>
    [Obsolete("dernot_applied() is deprecated, please use the generic proteax_api() call instead.")]
    private void dernot_applied(HttpContext context)
    {
        init_nocached_request(context);
        context.Response.ContentType = "text/plain";
        
        try
        {
            string dernot_expression = getParam(context, "dernot_expression");
            string ref_form = getParam(context, "ref_protein_text");
            string pln;
            pln = prtx.dernot_applied(dernot_expression, ref_form);
            context.Response.Write(pln);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
    }

    /// <summary>
    /// Served at render_info.ashx but calls seq_render_info; a non-empty residues_per_line must
    /// convert to an int, or Convert.ToInt32 throws and the answer is a 500.
    /// </summary>
    [Obsolete("render_info() is deprecated, please use the generic proteax_api() call instead.")]
    private void render_info(HttpContext context)
    {
        init_nocached_request(context);
        context.Response.ContentType = "text/plain";
        
        try
        {
            string protein_text = getParam(context, "protein_text");
            string residues_per_line = getParam(context, "residues_per_line");
            string info = "";
            if (residues_per_line == "")
               info = prtx.seq_render_info(protein_text);
            else
               info = prtx.seq_render_info(protein_text, Convert.ToInt32(residues_per_line));
            context.Response.Write(info);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
    }
    
    /// <summary>
    /// structure_format is always passed, even when empty, so the two-argument overload is the one
    /// called.
    /// </summary>
    [Obsolete("mol_render_info() is deprecated, please use the generic proteax_api() call instead.")]
    private void mol_render_info(HttpContext context)
    {
        init_nocached_request(context);
        context.Response.ContentType = "text/plain";
        
        try
        {
            string protein_text = getParam(context, "protein_text");
            string structure_format = getParam(context, "structure_format");
            string info = prtx.mol_render_info(protein_text, structure_format);
            context.Response.Write(info);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
    }

    /// <summary>
    /// Writes three newline-terminated lines: render info, molecular formula, and that formula's
    /// average mass in invariant culture.
    /// </summary>
    private void calc_preview(HttpContext context)
    {
        init_nocached_request(context);
        
        try
        {
            string protein_text = getParam(context, "protein_text");
            string preview_type = getParam(context, "preview_type");
            string info = prtx.seq_render_info(protein_text);
            // Sequence render info is the default; only preview_type "M" replaces it with molecule
            // render info.
            if (preview_type == "M")
            {
                info = prtx.mol_render_info(protein_text);
            }
            string formula = prtx.formula(protein_text);
            string p = info + '\n' + formula + '\n' +
                       prtx.formula_mass_avg(formula).ToString(
                           System.Globalization.CultureInfo.InvariantCulture
                       ) + '\n';
            context.Response.Write(p);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
    }
    
     /// <summary>
     /// Lists the enabled modifications for one residue code, or for a terminal when the code is
     /// "n" or "c"; the first output line echoes the code.
     /// </summary>
     private void list_mod_data(HttpContext context)
     {
        init_nocached_request(context);
        
        try
        {
            string res_code = getParam(context, "residue_code");
            string list = res_code + "\n";
            string col = "residue_code";
            // The column name is put into the SQL text, but it can only be one of these two
            // literals; the residue value itself is bound as a parameter.
            if (res_code == "n" || 
                res_code == "c")
            {
                col = "terminal_endpoint";
            }
            // The bound value is upper-cased, so a request for "k" matches rows stored as "K" and
            // "n" matches terminal_endpoint "N".
            string X = res_code.ToUpper();
            
            // The toolkit's statement slots are shared by all requests, so prepare, bind, execute,
            // read and close all stay inside one hold of the mutex, and it is released in the
            // outer finally even if a step throws.
            ProteaxDesktop.sql_mutex.WaitOne();
            try
            {
                // Slot 0 belongs to this query. alt_names joins every alternative name with "; "
                // and marks names whose transform is 'd' with " (D-form)".
                prtx.sql_prepare_statement(0,
                         "select structure, primary_name, mw_delta, fmla_delta, " +
                         "    (select group_concat(alt_name, '; ') from (" +
                         "         select alternative_name || case when transform = 'd' then ' (D-form)' else '' end as alt_name " +
                         "           from alt_mod_names where modification_id = modifications.id" +
                         "         )" +
                         "     ) as alt_names " +
                         "  from modifications " +
                         " where " + col + " = ? " +
                         "   and is_enabled = 'Y' " +
                         " order by primary_name ");
                prtx.sql_bindstring(0, 1, X);
                prtx.sql_exec_select(0);
                try
                {
                  // Each row adds five lines: the structure in column 0 turned into render info,
                  // then primary_name, mw_delta, fmla_delta and alt_names as text.
                  if (prtx.sql_nextrecord(0))
                  {
                    do
                    { 
                        list += prtx.mol_render_info(prtx.sql_getstring(0, 0)) + "\n";
                        for (int n = 1; n < 5; n++)
                        {
                            list += prtx.sql_getstring(0, n) + "\n";
                        }
                    }
                    while (prtx.sql_nextrecord(0));
                  }
                }
                finally
                {
                    // The result set is closed before the mutex is released, including when
                    // reading a row throws.
                    prtx.sql_close_select(0);
                }
            }
            finally
            {
                ProteaxDesktop.sql_mutex.ReleaseMutex();
            }
            
            // If no row was added the list is still just the echoed code, so a placeholder line is
            // appended, worded for residues or for terminals.
            if (list == res_code + "\n")
            {
                if (col == "residue_code")
                    list += "[No registered modifications for '" + res_code + "' residues]\n";
                else
                    list += "[No registered modifications for " + res_code.ToUpper() + "-terminals]\n";
            }
            context.Response.Write(list);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
     }

     /// <summary>
     /// Returns "OK" followed by a modification structure, either the default one for the residue
     /// (empty mod_name) or a named one taken from the database.
     /// </summary>
     private void get_mod_structure(HttpContext context)
     {
        init_nocached_request(context);
        
        try
        {
            string res_code = getParam(context, "residue_code");
            string mod_name = getParam(context, "mod_name");
            string mod_info = "";
            string m_db = "";
            if (mod_name == "")     //list the default structure from PLN data
            {
                m_db = prtx.transform_modification_structure(res_code, "", "GET");
            }
            else                    //look up a structure in the database
            {
                string col = "residue_code";
                if (res_code == "n" || 
                    res_code == "c")
                {
                    col = "terminal_endpoint";
                }
                // Uses statement slot 1 under the same mutex as the other database handlers.
                ProteaxDesktop.sql_mutex.WaitOne();
                try
                {
                    // Both sides are upper-cased, so the name matches regardless of case; only the
                    // first matching row is read.
                    prtx.sql_prepare_statement(1,
                             "select structure " +
                             "  from modifications " +
                             " where " + col + " = ? " +
                             "   and upper(primary_name) = ? ");
                    prtx.sql_bindstring(1, 1, res_code.ToUpper());
                    prtx.sql_bindstring(1, 2, mod_name.ToUpper());
                    prtx.sql_exec_select(1);
                    try
                    {
                      // No row means the name is unknown for this residue or terminal, and the
                      // exception text names which kind was searched.
                      if (!prtx.sql_nextrecord(1))
                      {
                        string t;
                        if (col == "residue_code")
                            t = res_code + "-residue";
                        else
                            t = res_code.ToUpper() + "-terminal";
                        throw new Exception(
                            "The modification name '" + mod_name + 
                            "' does not match any " + t + " modifications.");
                      }
                      m_db = prtx.sql_getstring(1, 0);
                    }
                    finally
                    {
                        prtx.sql_close_select(1);
                    }
                }
                finally
                {
                    ProteaxDesktop.sql_mutex.ReleaseMutex();
                }
            }
            // Both branches go through transform_modification_structure with the FOR option before
            // output, so the client gets the same form whichever path produced m_db.
            mod_info = "OK\n" + prtx.transform_modification_structure(                             // echo structure to double-check format
                          m_db, DEFAULT_XFORM_ATOM_LIST, "FOR"
                       );
            context.Response.Write(mod_info);
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
     }

     /// <summary>
     /// Validates a submitted modification, rejects it if its structure key duplicates an existing
     /// entry, and otherwise inserts it with a new id, answering "OK".
     /// </summary>
     private void register_mod_structure(HttpContext context)
     {
        init_nocached_request(context);
        
        try
        {
            // (Step 1) Check submitted modification data
            string res_code = getParam(context, "residue_code");
            string mod_name = getParam(context, "mod_name");
            string molfile  = getParam(context, "molfile");
            string unique_extra_key = getParam(context, "unique_extra_key");
            
            double sngl_q_mw;
            string sngl_q_fmla;
            double mw_delta_q;
            string fmla_delta_q;

            // First check validates just the name; its out values are replaced by the later calls.
            prtx.check_modification_data(                                        // check and return the submitted fragment's properties
                     mod_name, "NAM", ' ', out sngl_q_mw, out sngl_q_fmla, out mw_delta_q, out fmla_delta_q);

            // The submitted molfile is converted with the BCK option before any structure check,
            // and this converted text is what gets stored.
            molfile = prtx.transform_modification_structure(
                         molfile, DEFAULT_XFORM_ATOM_LIST, "BCK"
                      );
            
            // Residues store their code in residue_code with a blank terminal_endpoint; terminals
            // ("n"/"c") store a blank residue_code and "N" or "C" in terminal_endpoint. X stays a
            // single character either way, so X[0] below always exists.
            string mod_class = "MOD";                                      // - with key-specific checks:
            string col_X = res_code;
            string X = " ";
            if (res_code == "n" || 
                res_code == "c")                                  // + terminal-specific checks
            {
                mod_class = "TRM";
                col_X = " ";
                X = res_code.ToUpper();
            }
            
            // An empty residue_code makes this index throw, which ends the request as a 500 before
            // any database work.
            char R = res_code.ToUpper()[0];
            // Second check validates the structure for its class; the mass, formula and delta
            // values inserted later come from this call.
            prtx.check_modification_data(                                        // - check and return the submitted fragment's properties
                     molfile, mod_class, R, out sngl_q_mw, out sngl_q_fmla, out mw_delta_q, out fmla_delta_q);
            
            double key_mw;
            double key_mw_delta;
            string key;
            string key_dform;
            // KEY mode returns the structure key and its D-form key, which feed the duplicate
            // check and the stored key columns.
            prtx.check_modification_data(                                        // - extract and return just the properties we need for database registration
                     molfile, "KEY", R, out key_mw, out key, out key_mw_delta, out key_dform);

            // An empty extra key is stored as "-".
            if (unique_extra_key == "") unique_extra_key = "-";

            string duplicate_name;
            string d_form_duplicate_name;
            // The duplicate check and the insert run inside one hold of the mutex, so two
            // concurrent registrations of the same structure can't both pass the check.
            ProteaxDesktop.sql_mutex.WaitOne();
            try
            {
            prtx.dupcheck_modification_keys(
              "", key, unique_extra_key,
              X[0],
              out duplicate_name, out d_form_duplicate_name
            );
            // A non-empty duplicate_name means an identical structure already exists; a non-empty
            // d_form_duplicate_name means this structure equals the D-form of an existing one.
            // Either case stops registration before anything is written.
            if (duplicate_name != "" || d_form_duplicate_name != "")
            {
                string regis_msgs = "";
                if (duplicate_name != "")
                    regis_msgs = regis_msgs +
                                 "The \"" + duplicate_name +
                                 "\" modification in the database " +
                                 "is identical to this structure.";
                if (d_form_duplicate_name != "")
                {
                    if (regis_msgs != "")  regis_msgs += "\n";
                    regis_msgs = regis_msgs +
                              "The D-form of the \"" + d_form_duplicate_name +
                              "\" modification in the database " +
                              "is identical to this structure.\n" +
                              "Registration of D-form structures is not " +
                              "recommended - use the \"{d}\" operator to turn " +
                              "L-form residues into D-forms instead.";
                }
                // The "DUPLICATE_CHECK:" prefix sets this failure apart, in the 500 body, from
                // other registration errors.
                throw new Exception("DUPLICATE_CHECK:" + regis_msgs);
            }

            // (Step 2) Register modification in the database

            string id = Guid.NewGuid().ToString().Replace("-", "");
              // Slot 2 holds the insert. Its twelve placeholders are filled by position 1 to 12 in
              // the order of the column list, so adding a column means changing the list, the
              // placeholders and the bind indexes together.
              prtx.sql_prepare_statement(2,
                       "insert into modifications " +
                       "  (id, primary_name, structure, " +
                       "   mw, fmla, mw_delta, fmla_delta, " +
                       "   structure_key, structure_key_dform, structure_key_unique_extra, " +
                       "   residue_code, " +
                       "   terminal_endpoint) values (?,?,?," +
                       "  ?,?,?,?, ?,?,?, ?,?)");
              // The id is a new GUID with its hyphens removed, 32 hexadecimal characters.
              prtx.sql_bindstring(2, 1, id);
              prtx.sql_bindstring(2, 2, mod_name);
              prtx.sql_bindstring(2, 3, molfile);
              prtx.sql_binddouble(2, 4, sngl_q_mw);
              prtx.sql_bindstring(2, 5, sngl_q_fmla);
              prtx.sql_binddouble(2, 6, mw_delta_q);
              prtx.sql_bindstring(2, 7, fmla_delta_q);
              prtx.sql_bindstring(2, 8, key);
              prtx.sql_bindstring(2, 9, key_dform);
              prtx.sql_bindstring(2, 10, unique_extra_key);
              prtx.sql_bindstring(2, 11, col_X);
              prtx.sql_bindstring(2, 12, X);
              prtx.sql_exec_dml(2);
            }
            finally
            {
                ProteaxDesktop.sql_mutex.ReleaseMutex();
            }

            context.Response.Write("OK\n");
        }
        catch (Exception e)
        {
            output_server_error(context, e);
        }
     }

    /// <summary>
    /// Dispatches by the file name at the end of the URL path, e.g. ".../proteax_api.ashx" goes to
    /// proteax_api; the shared toolkit is created before any handler runs.
    /// </summary>
    public void ProcessRequest(HttpContext context)
    {
        ensure_proteax_desktop_instance();
        
        // Only the last path segment is compared, so the folder part of the URL does not affect
        // which handler is chosen.
        string url_end = context.Request.Url.Segments[context.Request.Url.Segments.Length - 1];
        if (url_end == "proteax_api.ashx")
        {
            proteax_api(context);
        }
        else
        if (url_end == "as_molfile.ashx")
        {
            as_molfile(context);
        }
        else
        if (url_end == "as_pln.ashx")
        {
            as_pln(context);
        }
        else
        if (url_end == "inline_mods.ashx")
        {
            inline_mods(context);
        }
        else
        if (url_end == "dernot_diff.ashx")
        {
            dernot_diff(context);
        }
        else
        if (url_end == "dernot_applied.ashx")
        {
            dernot_applied(context);
        }
        else
        if (url_end == "render_info.ashx")
        {
            render_info(context);
        }
        else
        if (url_end == "mol_render_info.ashx")
        {
            mol_render_info(context);
        }
        else
        if (url_end == "calc_preview.ashx")
        {
            calc_preview(context);
        }
        else
        if (url_end == "list_mod_data.ashx")
        {
            list_mod_data(context);
        }
        else
        if (url_end == "get_mod_structure.ashx")
        {
            get_mod_structure(context);
        }
        else
        if (url_end == "register_mod_structure.ashx")
        {
            register_mod_structure(context);
        }
        else
           throw new Exception("The method called '" + url_end + "' is not implemented here.");
    }

    /// <summary>
    /// False, so ASP.NET does not pool handler instances; all shared state lives in the static
    /// fields.
    /// </summary>
    public bool IsReusable
    {
        get { return false; }
    }
 }
}
