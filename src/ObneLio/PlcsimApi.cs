/*
 * Finds, loads and caches the PLCSIM Advanced runtime API assembly, then drives it only through
 * reflection. Require searches for the DLL once and keeps it in _asm, so ApiType, Manager,
 * EnumValue and EnumNames all trigger the load on first use. Call, Get and Set accept either an
 * object (instance members, including those declared on its interfaces) or a Type (static
 * members). They convert arguments through TryConvert and send failures through Wrap. Wrap turns
 * API exceptions into PlcsimException, carrying the runtime error code and a hint from Hint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ObneLio
{
    /// <summary>
    /// Talks to the S7-PLCSIM Advanced runtime API by reflection: it loads
    /// Siemens.Simatic.Simulation.Runtime.Api.x64.dll at runtime, so the
    /// installed API version does not have to match at compile time; members
    /// missing in an older API fail with a clear "unsupported API version"
    /// message when used.
    ///
    /// The DLL is located through the environment variable OBNELIO_PLCSIM_API
    /// (path of the DLL or of its folder), the installer's registry entry and
    /// the usual install location.
    /// </summary>
    static class PlcsimApi
    {
        /// <summary>
        /// Prefix of every API type name: ApiType appends the short name, so
        /// "SimulationRuntimeManager" is looked up under this full namespace.
        /// </summary>
        const string Ns = "Siemens.Simatic.Simulation.Runtime.";
        const string DllName = "Siemens.Simatic.Simulation.Runtime.Api.x64.dll";

        /// <summary>
        /// Assigned only after a successful LoadFrom, so it stays null when locating or loading
        /// fails, and the next Require repeats the whole search.
        /// </summary>
        static Assembly _asm;
        public static string DllPath { get; private set; }

        public static bool IsLoaded { get { return _asm != null; } }

        public static Assembly Require()
        {
            // Once the assembly is loaded it is reused, and the search does not run again.
            if (_asm != null) return _asm;
            // Collects every place Locate checked, so the not-found message can list them.
            var tried = new List<string>();
            var path = Locate(tried);
            if (path == null)
                throw new InvalidOperationException(
                    "S7-PLCSIM Advanced is not installed (runtime API " + DllName +
                    " not found). Install S7-PLCSIM Advanced (ObneLio is written against API 8.0) or set " +
                    "the environment variable OBNELIO_PLCSIM_API to the DLL or its folder. Looked in: " +
                    string.Join("; ", tried));
            try
            {
                // A load failure is rethrown as InvalidOperationException with the exception type
                // and message, and _asm stays null.
                _asm = Assembly.LoadFrom(path);
                DllPath = path;
                Log.Write("PLCSIM Advanced API loaded: " + path + " (" + (_asm.GetName().Version) + ")");
                return _asm;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Loading the S7-PLCSIM Advanced runtime API " + path + " failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Search order is the environment override, then each registry Path value, and last the
        /// common program files folder. The first hit wins, and each checked candidate is appended
        /// to tried.
        /// </summary>
        static string Locate(List<string> tried)
        {
            // 1) explicit override
            var env = Environment.GetEnvironmentVariable("OBNELIO_PLCSIM_API");
            if (!string.IsNullOrWhiteSpace(env))
            {
                // Strips blanks and double quotes so a quoted path still resolves. The value may
                // name the DLL itself, a folder holding it, or an API folder with version
                // subfolders.
                env = env.Trim().Trim('"');
                tried.Add("OBNELIO_PLCSIM_API=" + env);
                if (File.Exists(env)) return env;
                var cand = Path.Combine(env, DllName);
                if (File.Exists(cand)) return cand;
                var d = Newest(env);
                if (d != null) return d;
            }
            // 2) installer-registered locations (registry, 32- and 64-bit views)
            var roots = new List<string>();
            // Reads the key in both the 32-bit and the 64-bit view. A missing key gives null
            // through k?, and a Path already listed is not added again, so no root is searched
            // twice.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var k = hk.OpenSubKey(@"SOFTWARE\Siemens\Shared Tools\PLCSIMADV_SimRT"))
                    {
                        var p = k?.GetValue("Path") as string;
                        if (!string.IsNullOrWhiteSpace(p) && !roots.Contains(p)) roots.Add(p);
                    }
                }
                catch (Exception ex) { Log.Write("PLCSIM: registry lookup failed: " + ex.Message); }
            }
            var pf86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                "Siemens", "PLCSIMADV");
            // The fallback root goes last, so registry entries take priority over it.
            if (!roots.Contains(pf86)) roots.Add(pf86);
            foreach (var root in roots)
            {
                // Each root is expected to hold an API folder whose subfolders are named by
                // version.
                var api = Path.Combine(root, "API");
                tried.Add(api);
                var d = Newest(api);
                if (d != null) return d;
            }
            return null;
        }

        /// <summary>
        /// Picks the DLL in the highest-versioned subfolder. With subfolders 9.0, 10.0 and Temp,
        /// where 9.0 and 10.0 both hold the DLL, the 10.0 one wins because Version compares
        /// numerically, not as text. Temp is ignored because its name is not a Version. Null when
        /// the folder is missing or no subfolder qualifies.
        /// </summary>
        static string Newest(string apiDir)
        {
            if (!Directory.Exists(apiDir)) return null;
            return Directory.GetDirectories(apiDir)
                .Select(d => { Version v; return new { dir = d, ok = Version.TryParse(Path.GetFileName(d), out v), v }; })
                .Where(x => x.ok && File.Exists(Path.Combine(x.dir, DllName)))
                .OrderByDescending(x => x.v)
                .Select(x => Path.Combine(x.dir, DllName))
                .FirstOrDefault();
        }

        public static Type ApiType(string name)
        {
            // With throwOnError false a missing type gives null, which becomes an error naming the
            // loaded DLL path.
            var t = Require().GetType(Ns + name, false);
            if (t == null)
                throw new InvalidOperationException(
                    "PLCSIM API " + DllPath + " has no type " + Ns + name + " (unsupported API version?).");
            return t;
        }

        /// <summary>
        /// Resolved anew on every read; after the first load this is only a type lookup in the
        /// cached assembly.
        /// </summary>
        public static Type Manager { get { return ApiType("SimulationRuntimeManager"); } }

        // ---- reflection helpers ------------------------------------------------

        static IEnumerable<MethodInfo> Methods(Type t, bool isStatic, string name)
        {
            // For instance targets, interface methods are added too, so explicitly implemented
            // members that are not public on the concrete type are still found. Duplicates are not
            // removed, so one method can appear twice.
            var flags = BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            var all = t.GetMethods(flags).Where(m => m.Name == name).ToList();
            if (!isStatic)
            {
                foreach (var i in t.GetInterfaces())
                    all.AddRange(i.GetMethods().Where(m => m.Name == name));
            }
            return all;
        }

        static PropertyInfo Property(Type t, bool isStatic, string name)
        {
            var flags = BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            var p = t.GetProperty(name, flags);
            // Static lookups never search interfaces. For instances, the concrete type wins;
            // otherwise the first interface declaring the property is used.
            if (p != null || isStatic) return p;
            foreach (var i in t.GetInterfaces())
            {
                p = i.GetProperty(name);
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>
        /// In the exact pass only null and instances of pt fit. The lenient pass also parses enum
        /// names case-insensitively, maps numbers to enum values and converts between primitive
        /// types using the invariant culture. Nothing is converted to string, and strings are not
        /// converted to primitives.
        /// </summary>
        static bool TryConvert(object v, Type pt, bool exactOnly, out object result)
        {
            result = null;
            // Null fits only reference-type parameters; any value type, Nullable<T> included,
            // rejects it.
            if (v == null) return !pt.IsValueType;
            if (pt.IsInstanceOfType(v)) { result = v; return true; }
            if (exactOnly) return false;
            try
            {
                if (pt.IsEnum)
                {
                    var s = v as string;
                    if (s != null) { result = Enum.Parse(pt, s.Trim(), true); return true; }
                    // The int 2 becomes the enum value with underlying value 2, even if no named
                    // member has that value.
                    if (v is IConvertible) { result = Enum.ToObject(pt, v); return true; }
                    return false;
                }
                if (pt == typeof(string)) return false;
                if (pt.IsPrimitive && v is IConvertible && !(v is string))
                {
                    // The long 5 fits an int parameter; an out-of-range value throws and is caught
                    // below, giving false.
                    result = Convert.ChangeType(v, pt, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch { }
            // Any conversion exception, such as an unknown enum name or an overflow, ends here as
            // no match.
            return false;
        }

        /// <summary>
        /// Invokes a method by name on an instance, or a static method when target is a Type,
        /// choosing among overloads with the same number of parameters as args. A null args array
        /// calls a parameterless method.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            args = args ?? new object[0];
            var isType = target is Type;
            var t = isType ? (Type)target : target.GetType();
            var overloads = Methods(t, isType, name).Where(m => m.GetParameters().Length == args.Length).ToList();
            if (overloads.Count == 0)
                throw new InvalidOperationException(
                    "PLCSIM API: no method " + name + "/" + args.Length + " on " + t.Name + " (unsupported API version?).");

            // two passes: exact parameter types first, then lenient conversions
            foreach (var exact in new[] { true, false })
            foreach (var m in overloads)
            {
                // In the first pass only exact types match, so an overload that needs no
                // conversion wins over one needing an enum parse or numeric conversion. Within a
                // pass, reflection's order decides. Overloads with ref or out parameters are
                // always skipped.
                var ps = m.GetParameters();
                var conv = new object[args.Length];
                bool ok = true;
                for (int i = 0; i < args.Length && ok; i++)
                    ok = !ps[i].ParameterType.IsByRef && TryConvert(args[i], ps[i].ParameterType, exact, out conv[i]);
                if (!ok) continue;
                try
                {
                    // Static methods are invoked with a null target.
                    return m.Invoke(isType ? null : target, conv);
                }
                catch (TargetInvocationException ex) when (ex.InnerException?.GetType().Name == "SimulationRuntimeWarning")
                {
                    // A SimulationRuntimeWarning is logged with its error code and treated as
                    // success, so the caller gets null instead of the method's result.
                    Log.Write("PLCSIM " + name + ": warning " + ErrorCode(ex.InnerException) + " - " + ex.InnerException.Message);
                    return null;
                }
                catch (TargetInvocationException ex)
                {
                    // Other exceptions thrown inside the method are unwrapped from the reflection
                    // wrapper and converted by Wrap.
                    throw Wrap(name, ex.InnerException ?? ex);
                }
                catch (TypeInitializationException ex)
                {
                    // Comes from a failing static initializer in the API; Wrap gives it its own
                    // message.
                    throw Wrap(name, ex);
                }
            }
            // Reached when no overload of matching arity accepted the arguments in either pass;
            // the message lists the runtime types of the arguments.
            throw new InvalidOperationException("PLCSIM API: arguments do not fit " + t.Name + "." + name + "(" +
                string.Join(", ", args.Select(x => (x == null ? "null" : x.GetType().Name))) + ").");
        }

        /// <summary>
        /// Tries a property first, then a public field; for a Type target only static members
        /// count.
        /// </summary>
        public static object Get(object target, string name)
        {
            var isType = target is Type;
            var t = isType ? (Type)target : target.GetType();
            var p = Property(t, isType, name);
            if (p != null)
            {
                try { return p.GetValue(isType ? null : target); }
                catch (TargetInvocationException ex) { throw Wrap(name, ex.InnerException ?? ex); }
                catch (TypeInitializationException ex) { throw Wrap(name, ex); }
            }
            var f = t.GetField(name, BindingFlags.Public | (isType ? BindingFlags.Static : BindingFlags.Instance));
            if (f != null) return f.GetValue(isType ? null : target);
            throw new InvalidOperationException("PLCSIM API: no property " + name + " on " + t.Name + " (unsupported API version?).");
        }

        public static void Set(object target, string name, object value)
        {
            var isType = target is Type;
            var t = isType ? (Type)target : target.GetType();
            var p = Property(t, isType, name);
            if (p == null) throw new InvalidOperationException("PLCSIM API: no property " + name + " on " + t.Name + ".");
            object conv;
            // Always uses the lenient conversion, so an enum property accepts its name as text in
            // any case. A rejected value gets a message that lists the enum's names.
            if (!TryConvert(value, p.PropertyType, false, out conv))
                throw new ArgumentException("Value '" + value + "' does not fit " + name + " (" + p.PropertyType.Name + (p.PropertyType.IsEnum ? ": " + string.Join(", ", Enum.GetNames(p.PropertyType)) : "") + ").");
            try { p.SetValue(isType ? null : target, conv); }
            catch (TargetInvocationException ex) { throw Wrap(name, ex.InnerException ?? ex); }
        }

        const BindingFlags InstField = BindingFlags.Instance | BindingFlags.Public;

        /// <summary>Reads a public field OR property by reflection (so it also
        /// works on elements returned as plain object, e.g. ISimulationList items).</summary>
        public static object Field(object o, string name)
        {
            // Unlike Get, a missing member yields null instead of an exception, and a field is
            // tried before a property.
            if (o == null) return null;
            var t = o.GetType();
            var f = t.GetField(name, InstField);
            if (f != null) return f.GetValue(o);
            var p = t.GetProperty(name, InstField);
            return p == null ? null : p.GetValue(o);
        }

        public static object EnumValue(string enumType, string value)
        {
            var t = ApiType(enumType);
            // The name is trimmed and matched case-insensitively; an unknown name becomes an error
            // listing all valid names.
            try { return Enum.Parse(t, value.Trim(), true); }
            catch (ArgumentException) { throw new ArgumentException("'" + value + "' is not a " + enumType + ". Values: " + string.Join(", ", Enum.GetNames(t))); }
        }

        public static string[] EnumNames(string enumType) { return Enum.GetNames(ApiType(enumType)); }

        /// <summary>"RuntimeErrorCode" of a SimulationRuntimeException, or null.</summary>
        public static string ErrorCode(Exception ex)
        {
            // Looks the property up by name on the runtime type, so any exception exposing
            // RuntimeErrorCode works. A null exception or a missing property gives null.
            var p = ex?.GetType().GetProperty("RuntimeErrorCode");
            return p?.GetValue(ex)?.ToString();
        }

        static string Hint(string code)
        {
            // Maps runtime error code names to an advice sentence appended to messages; a null or
            // unknown code gives an empty string.
            switch (code)
            {
                case "AnotherVariantOfPlcsimRunning":
                    return " Hint: S7-PLCSIM (V21, non-Advanced) is running — close it; only one PLCSIM variant can run. If the API failed to initialize, restart ObneLio afterwards.";
                case "RuntimeNotAvailable":
                    return " Hint: the PLCSIM Runtime Manager is not available (installation / service problem).";
                case "NoLicenseAvailable":
                case "LicenseNotFound":
                    return " Hint: no S7-PLCSIM Advanced license available (Automation License Manager).";
                case "LimitReached":
                    return " Hint: PLCSIM allows at most 16 registered instances; delete unused ones.";
                case "AlreadyExists":
                    return " Hint: an instance with this name already exists (tia_plcsim_instances action=list).";
                case "DoesNotExist":
                    return " Hint: the instance or tag does not exist (tia_plcsim_instances list / tia_plcsim_tags list).";
                case "InstanceNotRunning":
                    return " Hint: the instance is powered off — tia_plcsim_instances action=power_on.";
                case "NotUpToDate":
                    return " Hint: the tag list is outdated (after a download) — ObneLio refreshes it automatically; call again.";
                case "InvalidOperatingState":
                    return " Hint: the instance is booting / shutting down or in the wrong state for this action.";
                case "Timeout":
                    return " Hint: PLCSIM did not answer in time; increase timeout_ms.";
                case "NotAllowedDuringDownload":
                    return " Hint: a download from TIA Portal is in progress.";
                case "WrongCommunicationInterface":
                case "CommunicationInterfaceNotAvailable":
                    return " Hint: check the network mode (Softbus vs TCP/IP) — tia_plcsim_instances action=network_mode.";
                default: return "";
            }
        }

        public static PlcsimException Wrap(string what, Exception ex)
        {
            // Initialization failures report the inner exception's code and message, plus a note
            // that the API stays unusable until restart.
            if (ex is TypeInitializationException && ex.InnerException != null)
            {
                var code = ErrorCode(ex.InnerException);
                return new PlcsimException(code,
                    "PLCSIM Advanced API could not be initialized (" + what + "): " + (code != null ? code + " — " : "") +
                    ex.InnerException.GetType().Name + ": " + ex.InnerException.Message + Hint(code) +
                    " Note: after a failed initialization the API stays unusable until ObneLio is restarted.");
            }
            var pe = ex as PlcsimException;
            // An exception that is already a PlcsimException passes through unchanged, so its
            // message is not wrapped twice.
            if (pe != null) return pe;
            var c = ErrorCode(ex);
            // The log gets the full exception text, stack trace included. The returned message
            // carries only the code, type name, message and hint.
            Log.Write("PLCSIM " + what + " failed: " + ex);
            return new PlcsimException(c, "PLCSIM " + what + " failed: " + (c != null ? c + " — " : "") + ex.GetType().Name + ": " + ex.Message + Hint(c));
        }
    }

    /// <summary>Error raised by PLCSIM operations; Code is the PLCSIM
    /// RuntimeErrorCode (e.g. "LimitReached") when the API supplied one.</summary>
    internal sealed class PlcsimException : InvalidOperationException
    {
        /// <summary>
        /// Null when the failing exception exposed no RuntimeErrorCode.
        /// </summary>
        public readonly string Code;
        public PlcsimException(string code, string message) : base(message) { Code = code; }
    }
}
