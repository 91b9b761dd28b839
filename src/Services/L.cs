/*
 * Resolves UI strings and help text from translation tables embedded as JSON resources in the
 * assembly. Init must run first: it normalizes the language code, always loads the English table,
 * and chooses the current table. For English the current table is the same object as the English
 * one, and for Arabic it is null because the literal is shown. T and F look up text through the
 * current table, then English, then the literal; TryHelp searches help entries in the same order.
 * Until Init runs, _code stays "ar", so T returns every literal unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace TelmeTor.Services
{
    public class LangInfo
    {
        public string Code, NativeName;
        public bool Rtl;
        public LangInfo(string code, string nativeName, bool rtl) { Code = code; NativeName = nativeName; Rtl = rtl; }
    }

    [DataContract]
    internal class LangHelpEntry
    {
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "body")] public string Body { get; set; }
    }

    [DataContract]
    internal class LangFile
    {
        /// <summary>
        /// Keys are the Arabic literals passed to T, so a key must match that literal exactly.
        /// </summary>
        [DataMember(Name = "ui")] public Dictionary<string, string> Ui { get; set; }
        [DataMember(Name = "help")] public Dictionary<string, LangHelpEntry> Help { get; set; }
    }

    // Translation runtime. The UI is authored in Arabic; a key missing from the
    // current language falls back to English, then to the literal that was
    // passed to L.T().
    public static class L
    {
        public const string DefaultCode = "en";
        /// <summary>
        /// Info falls back to All[0] for unknown codes, so English must stay first in this array.
        /// </summary>
        public static readonly LangInfo[] All = new[]
        {
            new LangInfo("en", "English", false),
            new LangInfo("ar", "العربية", true),
            new LangInfo("fr", "Français", false),
            new LangInfo("nl", "Nederlands", false),
            new LangInfo("de", "Deutsch", false),
            new LangInfo("es", "Español", false),
            new LangInfo("it", "Italiano", false),
            new LangInfo("pt", "Português", false),
            new LangInfo("pl", "Polski", false),
            new LangInfo("sv", "Svenska", false),
            new LangInfo("da", "Dansk", false),
            new LangInfo("tr", "Türkçe", false),
            new LangInfo("ja", "日本語", false),
            new LangInfo("zh", "简体中文", false),
        };
        // The authored language: nothing to translate, the literal is shown.
        public const string SourceCode = "ar";

        private static string _code = "ar";
        private static LangFile _current;
        private static LangFile _english;

        public static string Code { get { return _code; } }
        /// <summary>
        /// Derived from the LangInfo table, so an unknown code reads as left-to-right English.
        /// </summary>
        public static bool Rtl { get { return Info(_code).Rtl; } }
        public static RightToLeft RightToLeft { get { return Rtl ? RightToLeft.Yes : RightToLeft.No; } }
        public static MessageBoxOptions MsgOptions
        {
            // The literal 0 converts implicitly to MessageBoxOptions and means no options.
            get { return Rtl ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : 0; }
        }

        public static LangInfo Info(string code)
        {
            return All.FirstOrDefault(x => x.Code == code) ?? All[0];
        }

        public static string Normalize(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return DefaultCode;
            code = code.Trim().ToLowerInvariant();
            // Matching is exact after trimming and lowercasing, so " FR " gives "fr", but "fr-FR"
            // or "xx" gives "en".
            return All.Any(x => x.Code == code) ? code : DefaultCode;
        }

        public static void Init(string code)
        {
            _code = Normalize(code);
            _english = Load(DefaultCode);
            // Arabic gets no table because T and TryHelp both return before any lookup when the
            // code is the source code.
            _current = _code == DefaultCode ? _english
                : _code == SourceCode ? null
                : Load(_code);
        }

        private static LangFile Load(string code)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // The resource name follows the pattern TelmeTor.Languages.{code}.json; a missing
                // resource gives null, which is not logged.
                using (Stream s = asm.GetManifestResourceStream("TelmeTor.Languages." + code + ".json"))
                {
                    if (s == null) return null;
                    // UseSimpleDictionaryFormat lets a plain JSON object such as {"key":"text"}
                    // fill the dictionaries.
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(LangFile),
                        new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    // A stream that deserializes to something other than LangFile gives null
                    // through the as cast.
                    return ser.ReadObject(s) as LangFile;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Lang.Load " + code, ex);
                return null;
            }
        }

        private static string Lookup(LangFile f, string key)
        {
            string v;
            // An empty translation counts as missing, so lookup moves on to the next table.
            return f != null && f.Ui != null && key != null && f.Ui.TryGetValue(key, out v) && !string.IsNullOrEmpty(v) ? v : null;
        }

        // Current language, then English, then the authored Arabic literal.
        public static string T(string arabic)
        {
            // Null or empty input is returned as it is.
            if (string.IsNullOrEmpty(arabic) || _code == SourceCode) return arabic;
            return Lookup(_current, arabic) ?? Lookup(_english, arabic) ?? arabic;
        }

        // A translation whose placeholders don't fit the arguments falls back to
        // the authored Arabic format, and a malformed Arabic format to the literal.
        public static string F(string arabic, params object[] args)
        {
            string fmt = T(arabic);
            // A translation such as "{0} of {1}" called with one argument throws FormatException
            // here. The Arabic format is then tried, and if that also fails the raw literal is
            // returned.
            try { return string.Format(fmt, args); }
            catch (FormatException)
            {
                try { return string.Format(arabic, args); }
                catch { return arabic; }
            }
        }

        // First help entry for `key` with a body, current language before English;
        // false -> caller falls back to the built-in Arabic popup unchanged.
        public static bool TryHelp(string key, out string title, out string body)
        {
            title = body = null;
            if (_code == SourceCode || key == null) return false;
            // When the language is English, _current is the English table, so that table is
            // checked twice with the same result.
            foreach (LangFile f in new[] { _current, _english })
            {
                LangHelpEntry e;
                if (f == null || f.Help == null || !f.Help.TryGetValue(key, out e) || e == null) continue;
                // An entry with a title but no body is skipped, so the English entry can supply
                // both title and body.
                if (string.IsNullOrEmpty(e.Body)) continue;
                title = e.Title; body = e.Body;
                return true;
            }
            return false;
        }
    }
}
