/*
 * Maps a tool name plus its JSON arguments to one of seven kind strings: read, write, delete,
 * download, safety, hardware or license. The static constructor fills a case-insensitive rule
 * table through three helpers: Fixed gives a tool a single kind, Actions picks the kind from the
 * "action" argument, and Custom runs a function over the arguments. Classify looks the tool up,
 * returns write for a null or unregistered name, then tries the custom function, then the action
 * map, then the default. Any exception during that evaluation also yields write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance
{
    /// <summary>
    /// Decides what a tool call means: read, write, delete, download, safety,
    /// hardware or license change.  Unknown tools and unknown actions are
    /// classified as write — the safe default.
    /// </summary>
    internal static class ToolClassifier
    {
        /// <summary>
        /// OrdinalIgnoreCase makes "TIA_Status" and "tia_status" the same key for both IsKnownTool
        /// and Classify.
        /// </summary>
        private static readonly Dictionary<string, Rule> Rules =
            new Dictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These seven strings are the only values Classify returns, assuming custom functions
        /// return only these constants.
        /// </summary>
        private const string R = "read";
        private const string W = "write";
        private const string D = "delete";
        private const string DL = "download";
        private const string S = "safety";
        private const string H = "hardware";
        private const string L = "license";

        /// <summary>
        /// Each helper assigns through the indexer, so if a tool name were registered twice the
        /// later rule would silently replace the earlier one.
        /// </summary>
        static ToolClassifier()
        {
            // ---- Fixed-class tools ---------------------------------------------
            Fixed(R,
                // connection / discovery
                "tia_status", "tia_list_processes", "tia_connect", "tia_open_project",
                "tia_project_info", "tia_find_catalog", "tia_list_blocks", "tia_export_block",
                "tia_compile", "tia_list_tags", "tia_list_types", "tia_export_type",
                "tia_export_tag_table", "tia_list_alarm_textlists", "tia_cross_references",
                "tia_search_code", "tia_block_details", "tia_code_check", "tia_code_check_rules",
                "tia_compare_plc", "tia_compare_hardware", "tia_compare_library",
                "tia_compare_block", "tia_list_supervisions", "tia_prodiag_info",
                "tia_export_documents", "tia_export_program", "tia_archive_project",
                "tia_hardware_tree", "tia_list_io", "tia_hmi_overview", "tia_hmi_compile",
                "tia_hmi_validate", "tia_hmi_preview", "tia_gsd_info", "tia_gsd_export_idevice",
                "tia_safety_parameters", "tia_library_content", "tia_network_overview",
                "tia_topology", "tia_online_config", "tia_go_online", "tia_go_offline",
                "tia_online_status", "tia_compare_online", "tia_opcua_overview",
                "tia_opcua_settings", "tia_opcua_access_control", "tia_plc_hmi_usage",
                "tia_hmi_tag_check", "tia_project_docs", "tia_block_protection",
                "tia_report", "tia_safety_summary", "tia_software_units", "tia_export_tags",
                "tia_list_technology_objects", "tia_umac_overview", "tia_access_protection",
                "tia_security_audit", "tia_vci_compare", "tia_list_watch_tables",
                "tia_export_watch_table",
                "tia_debug_code_check_selftest", "tia_debug_hmi_preview_selftest",
                "tia_debug_project_docs_selftest", "tia_debug_object_probe", "tia_debug_sleep",
                // governance observing itself
                "tia_audit", "tia_policy", "tia_profile", "tia_plant_model", "tia_support_bundle"
            );

            Fixed(W,
                "tia_save_project", "tia_import_source", "tia_import_xml", "tia_create_group",
                "tia_rename_block", "tia_create_instance_db", "tia_create_tag_table",
                "tia_set_tags", "tia_set_constants", "tia_import_tag_table",
                "tia_update_interface", "tia_edit_supervisions", "tia_create_prodiag_fb",
                "tia_set_prodiag_assignment", "tia_import_documents", "tia_import_program",
                "tia_hmi_screen_copy", "tia_create_block_graphic", "tia_create_lad_block",
                "tia_add_lad_networks", "tia_library_use", "tia_library_add_master_copy",
                "tia_library_create_type", "tia_rename_everywhere", "tia_move_block",
                "tia_create_project", "tia_retrieve_project", "tia_software_unit_create",
                "tia_software_unit_set", "tia_software_unit_element",
                "tia_software_unit_import_source",
                "tia_import_tags", "tia_rename", "tia_create_technology_object",
                // device-context mapping
                "tia_vci_map", "tia_vci_unmap", "tia_vci_sync",
                // watch & force tables
                "tia_set_watch_table", "tia_import_watch_table",
                // simulation
                "tia_plcsim_test", "tia_plcsim_speed_probe");

            Fixed(D,
                "tia_delete", "tia_delete_tags", "tia_delete_hardware",
                "tia_delete_technology_object", "tia_software_unit_delete", "tia_library_delete");

            Fixed(H,
                "tia_add_device", "tia_plug_module", "tia_set_io_address",
                "tia_set_network", "tia_connect_io_device", "tia_change_device_type",
                "tia_connect_ports", "tia_connect_axis");

            Fixed(S, "tia_safety_set_parameters");
            Fixed(DL, "tia_download");

            // ---- Action-dependent: same operation class, read vs write per request --
            Actions("tia_alarm_exchange", W, ("export", R), ("import", W));
            Actions("tia_hardware_aml", H, ("export", R), ("import", H));
            Actions("tia_prodiag_files", W, ("export_xlsx", R), ("export_alarm_csv", R),
                                              ("import_xlsx", W), ("import_settings_xlsx", W));
            Actions("tia_systemdiagnostics_settings", R, ("attributes", R), ("export", R),
                                                        ("import", W), ("set", W));
            // Undoing a clone removes what the clone created, so it is classed as delete.
            Actions("tia_clone_unit", W, ("clone", W), ("undo", D));
            Actions("tia_hmi_connections", R, ("list", R), ("create", W), ("delete", D));
            Actions("tia_hmi_tags", R, ("list", R), ("set", W), ("delete", D));
            Actions("tia_hmi_screens", R, ("list", R), ("create", W), ("add_items", W),
                    ("update_items", W), ("set_items", W), ("set_screen", W), ("delete", D), ("delete_items", D));
            Actions("tia_hmi_alarms", R, ("list", R), ("set", W), ("delete", D));
            Actions("tia_hmi_alarm_classes", R, ("list", R), ("set", W), ("delete", D));
            Actions("tia_hmi_alarms_excel", R, ("export", R), ("import", W));
            Actions("tia_hmi_logging", R, ("list", R), ("set_logs", W), ("set_logging_tags", W),
                    ("delete_logs", D), ("delete_logging_tags", D));
            Actions("tia_hmi_text_lists", R, ("list", R), ("read", R), ("export", R), ("set", W),
                    ("import", W), ("delete", D));
            Actions("tia_hmi_scripts", R, ("list", R), ("read", R), ("export", R), ("create", W),
                    ("import", W), ("set_function", W));
            Actions("tia_hmi_controls", R, ("list", R), ("add", W));
            Actions("tia_hmi_graphics", R, ("list", R), ("usage", R), ("export", R),
                    ("diagnose_screen", R), ("import", W), ("assign", W), ("delete", D));
            Actions("tia_hmi_navigation", R, ("list", R), ("start_screen", W),
                    ("buttons", W), ("remove_buttons", W), ("screen_window", W));
            Actions("tia_hmi_faceplates", R, ("types", R), ("list", R), ("add", W),
                    ("set_interface", W));
            Actions("tia_global_libraries", R, ("list", R), ("open", R), ("close", R), ("create", W),
                    ("save", W));
            Actions("tia_library_type_version", R, ("instances", R), ("edit", W),
                    ("release", W), ("discard", W), ("set_default", W), ("delete", D));
            // Every action except "status" changes licensing and returns license.
            Actions("tia_license", R, ("status", R), ("import", L), ("activate", L),
                    ("refresh", L), ("deactivate", L), ("trial", L));
            // Toggling the configuration password is classed as safety, not write.
            Actions("tia_plc_config_password", R,
                ("status", R), ("access_control", R), ("protect", S), ("unprotect", S));
            Actions("tia_subnet", H, ("create", H), ("rename", H), ("delete", D));
            Actions("tia_opcua_server_interface", R, ("list", R), ("list_nodes", R),
                    ("create", W), ("set", W), ("add_nodes", W), ("delete", D), ("remove_nodes", D));
            Actions("tia_opcua_nodeset", R, ("export", R), ("import", W));
            Actions("tia_plc_recipes", R, ("list", R), ("read", R), ("export_xlsx", R), ("define", W),
                    ("set_records", W), ("import_xlsx", W));
            Actions("tia_plcsim_instances", R, ("list", R), ("info", R), ("create", W),
                    ("power_on", W), ("power_off", W), ("run", W), ("stop", W),
                    ("memory_reset", W), ("set_ip", W), ("network_mode", W),
                    ("delete", D));
            Actions("tia_plcsim_tags", R, ("list", R), ("read", R), ("write", W));
            Actions("tia_test_suite", R, ("validate", R), ("results", R), ("report", R),
                    ("expand", R), ("run", W), ("abort", W), ("import_plain", W),
                    ("import_results", W));
            // "&&" binds tighter than "||": write for "edit" or for "extract" unless dry_run is
            // boolean true; everything else, including a missing action, is read. Example:
            // {"action":"Extract","dry_run":"true"} lowercases to "extract", the string "true"
            // fails IsTrue, so the result is write.
            Custom("tia_requirements", n =>
            {
                string a = ((string)n?["action"] ?? "").ToLowerInvariant();
                return (a == "extract" && !IsTrue(n, "dry_run")) || a == "edit" ? W : R;
            });

            Actions("tia_alarm_textlists", R, ("list", R), ("set", W));
            Actions("tia_project_texts", R, ("export", R), ("import", W));
            Actions("tia_software_unit_relation", W, ("add", W), ("remove", W));
            Actions("tia_vci_workspaces", R, ("list", R), ("create", W), ("set", W), ("delete", D));
            Actions("tia_block_protect", W, ("protect", W), ("unprotect", W));
            // Of all listed actions only "rollback" changes the project; close, protect and remind
            // are still read.
            Actions("tia_changes", R, ("list", R), ("show", R), ("status", R),
                    ("close", R), ("protect", R), ("remind", R),
                    ("rollback", W));

            // ---- Argument-dependent (arg present → write) ------------------------
            Custom("tia_hw_attributes", a => Has(a, "set") ? H : R);
            // Has treats a present, non-empty value as a request to change, so {"bytes":[1]} gives
            // hardware while {"bytes":[]} gives read.
            Custom("tia_gsd_parameters", a => Has(a, "bytes") ? H : R);
            Custom("tia_technology_parameters", a => Has(a, "set") ? W : R);
            Custom("tia_project_languages", a => (Has(a, "add") || Has(a, "remove") || Has(a, "editing") || Has(a, "reference")) ? W : R);
            // Write only when dry_run is the JSON boolean false; missing, true, or a string such
            // as "false" all give read.
            Custom("tia_library_update_project", a =>
                a?["dry_run"]?.Type == JTokenType.Boolean && !(bool)a["dry_run"] ? W : R);
            // Closing plainly is read; save or discard_changes set to boolean true makes it write.
            Custom("tia_close_project", a => IsTrue(a, "save") || IsTrue(a, "discard_changes") ? W : R);
        }

        /// <summary>
        /// Creates one Rule per name with only Default set, so Classify falls through to that
        /// default.
        /// </summary>
        private static void Fixed(string kind, params string[] tools)
        {
            foreach (string tool in tools) Rules[tool] = new Rule { Default = kind };
        }

        /// <summary>
        /// ToDictionary throws on action names that repeat ignoring case, which would fail the
        /// static constructor; the shown maps have no repeats.
        /// </summary>
        private static void Actions(string tool, string whenOmitted, params (string, string)[] map)
        {
            Rules[tool] = new Rule
            {
                Default = whenOmitted,
                Actions = map.ToDictionary(m => m.Item1, m => m.Item2, StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Custom rules default to read, which Classify uses when the function returns null.
        /// </summary>
        private static void Custom(string tool, Func<JObject, string> f)
        {
            Rules[tool] = new Rule { Default = R, Custom = f };
        }

        /// <summary>
        /// Absent keys, JSON null, empty arrays, empty objects and empty strings count as missing.
        /// Every other value counts as present, including false and 0, so {"set":false} makes
        /// tia_hw_attributes return hardware.
        /// </summary>
        private static bool Has(JObject a, string key)
        {
            JToken t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return false;
            if (t is JArray) return ((JArray)t).Count > 0;
            if (t is JObject) return ((JObject)t).Count > 0;
            return t.Type != JTokenType.String || ((string)t).Length > 0;
        }

        /// <summary>
        /// Only a real JSON boolean true passes; the string "true" or the number 1 return false.
        /// </summary>
        private static bool IsTrue(JObject a, string key)
        {
            return a != null && a[key]?.Type == JTokenType.Boolean && (bool)a[key];
        }

        /// <summary>True when the tool has an explicit classification.</summary>
        public static bool IsKnownTool(string tool)
        {
            // The null check is needed because Dictionary.ContainsKey throws on a null key.
            return tool != null && Rules.ContainsKey(tool);
        }

        /// <summary>Every tool with an explicit classification.</summary>
        public static IEnumerable<string> KnownTools { get { return Rules.Keys; } }

        /// <summary>Classification for a known tool, falling back to the safe
        /// default when the rule throws (a crashing classifier must not drop the
        /// record).</summary>
        public static string Classify(string tool, JObject args)
        {
            Rule rule;
            // An unregistered or null tool returns write without any rule evaluation.
            if (tool == null || !Rules.TryGetValue(tool, out rule)) return W;
            // The try covers custom functions and action parsing, so a throw anywhere here returns
            // write instead of propagating.
            try
            {
                // A custom function takes precedence over any action map.
                if (rule.Custom != null) return rule.Custom(args) ?? rule.Default;
                if (rule.Actions != null)
                {
                    JToken t = args?["action"];
                    // A JSON null action counts as omitted. An action that cannot be cast to
                    // string throws into the catch and gives write. Surrounding whitespace is
                    // trimmed, so "  export " matches "export".
                    string action = t == null || t.Type == JTokenType.Null ? "" : (((string)t) ?? "").Trim();
                    if (action.Length == 0) return rule.Default;
                    string kind;
                    // The lookup ignores case because the action dictionary was built with
                    // OrdinalIgnoreCase.
                    return rule.Actions.TryGetValue(action, out kind) ? kind : W;
                }
                return rule.Default;
            }
            catch { return W; }
        }

        /// <summary>
        /// Fixed rules set only Default, Actions rules add the map, and Custom rules add the
        /// function; none sets both Actions and Custom.
        /// </summary>
        private sealed class Rule
        {
            public string Default;
            public Dictionary<string, string> Actions;
            public Func<JObject, string> Custom;
        }
    }
}
