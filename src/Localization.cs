/*
 * Resolves interface labels, report headings and whole-sentence translations for the chosen
 * language, and strips identity details from text before it is shown or saved. Localization holds
 * four read-only lookup tables: interface keys in English and Hindi, report headings, and dynamic
 * phrases. Each table is reached through one method that uses Hindi only when IsHindi accepts the
 * language argument. Text falls back from Hindi to English to the key itself, ReportHeading pairs
 * the Hindi heading with its English original, and Phrase returns null so the caller picks the
 * fallback. Privacy.Redact applies a fixed chain of replacements in which each step works on the
 * output of the step before.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PcMaintenance
{
    // Localization, transliteration and user-facing path privacy.
    internal static class Localization
    {
        /// <summary>
        /// Accepts the display name or the two-letter code in any letter case. Null, an empty
        /// string or any other value, including a regional form such as hi-IN, counts as not Hindi,
        /// so every caller falls back to English.
        /// </summary>
        internal static bool IsHindi(string language)
        {
            return string.Equals(language, "Hindi", StringComparison.OrdinalIgnoreCase)
                || string.Equals(language, "hi", StringComparison.OrdinalIgnoreCase);
        }

        internal static string Text(string language, string key)
        {
            // Any non-Hindi language, including null, selects the English table, so the second
            // lookup below only adds something for Hindi requests.
            var table = IsHindi(language) ? Hindi : English;
            string text;
            // An entry that exists but is empty in the Hindi table counts as missing. A blank
            // Hindi value therefore falls through to English instead of leaving an empty label.
            if (table.TryGetValue(key, out text) && !string.IsNullOrEmpty(text))
            {
                return text;
            }

            // The English value is returned without an emptiness check, unlike the Hindi one. A
            // null key makes TryGetValue throw ArgumentNullException, so callers must always pass
            // a key.
            if (English.TryGetValue(key, out text))
            {
                return text;
            }

            // Unknown keys come back unchanged. For example, Text("Hindi", "nav.unknown") returns
            // "nav.unknown", which keeps the control labelled and makes the missing entry easy to
            // spot.
            return key;
        }

        /// <summary>
        /// Only the English key set is exposed, so it acts as the master list. A key present only
        /// in the Hindi table is never enumerated here.
        /// </summary>
        internal static IEnumerable<string> Keys { get { return English.Keys; } }

        // Maps a canonical English report heading to its Hindi form for display,
        // with the English heading retained for cross-reference.
        internal static string ReportHeading(string language, string english)
        {
            string hindi;
            // The heading lookup is ordinal and case-sensitive. "drive space" therefore finds no
            // entry and is returned exactly as given.
            if (IsHindi(language) && english != null && HindiReport.TryGetValue(english, out hindi))
            {
                // For example, ReportHeading("hi", "Drive space") returns the Hindi heading
                // followed by " (Drive space)", so a reader can still match it against an English
                // copy of the report.
                return hindi + " (" + english + ")";
            }

            // An English language setting, an unmapped heading and a null heading all return the
            // input unchanged, so null stays null here, unlike in Redact.
            return english;
        }

        /// <summary>
        /// Lists only the canonical English headings that have a Hindi form, not every heading a
        /// report may contain.
        /// </summary>
        internal static IEnumerable<string> ReportHeadings { get { return HindiReport.Keys; } }

        // Translates a dynamic English sentence (finding, recommendation, evidence or
        // summary) to Hindi. Returns null when no Hindi form is available, so the
        // caller can keep the original English rather than showing a blank cell.
        internal static string Phrase(string language, string english)
        {
            string hindi;
            // Matching is exact and case-sensitive. A sentence that differs by one character, or
            // by a trailing space or a different dash, gets no translation.
            if (IsHindi(language) && english != null && HindiPhrases.TryGetValue(english, out hindi))
            {
                return hindi;
            }

            // The same null is returned for an English language setting and for an untranslated
            // sentence. Callers cannot tell these cases apart and keep the English text in both.
            return null;
        }

        /// <summary>
        /// Returns the phrase dictionary itself, typed as an enumerable of pairs with the English
        /// sentence as the key and the Hindi sentence as the value.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> Phrases { get { return HindiPhrases; } }

        // True when a usable Hindi translation exists for the given interface key.
        internal static bool HasHindi(string key)
        {
            // Checks the Hindi table directly, whatever the current language. A key mapped to an
            // empty string counts as untranslated, which matches the fallback rule in Text. A null
            // key throws from ContainsKey.
            return Hindi.ContainsKey(key) && !string.IsNullOrEmpty(Hindi[key]);
        }

        /// <summary>
        /// Uses the default string comparer, which is ordinal and case-sensitive, so "Nav.Disk"
        /// does not find "nav.disk". This table is the reference set for Keys and the last fallback
        /// in Text, so every key the interface asks for should exist here.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "app.title", "EVRIVIK AI Maintenance — PC Optimizer" },
            { "nav.monitor", "Live monitor" },
            { "nav.disk", "Disk analysis" },
            { "nav.duplicates", "Duplicate finder" },
            { "nav.autocheck", "Auto check" },
            { "nav.cleanup", "Safe cleanup" },
            { "nav.reports", "Reports" },
            { "nav.history", "History" },
            { "nav.settings", "Settings" },
            { "nav.updates", "Update centre" },
            { "theme.dark", "Dark" },
            { "theme.light", "Light" },
            { "language.english", "English" },
            { "language.hindi", "Hindi" },
            { "disk.choose", "Choose folder" },
            { "disk.analyze", "Analyze folder" },
            { "disk.cancel", "Cancel" },
            { "disk.filter", "Filter" },
            { "cleanup.preview", "Preview" },
            { "cleanup.selectAll", "Select all" },
            { "cleanup.selectNone", "Select none" },
            { "cleanup.recycle", "Move to Recycle Bin" },
            { "cleanup.intro", "Preview lists old temporary files only. Nothing moves until you tick files and type RECYCLE." },
            { "update.check", "Check for updates" },
            { "update.download", "Download and verify" },
            { "update.cancel", "Cancel download" },
            { "update.openFolder", "Open download folder" },
            { "update.intro", "Check for a newer version on updates.example. Nothing is installed automatically." },
            { "col.folder", "Folder" },
            { "col.size", "Size" },
            { "col.share", "Share" },
            { "col.files", "Files" },
            { "col.largest", "Largest files" },
            { "col.category", "Category" },
            { "col.modified", "Last modified" },
            { "col.move", "Move" },
            { "col.file", "File" },
            { "unit.days", "days" }
        };

        /// <summary>
        /// Keyed by the same identifiers as the English table. A key missing here, or mapped to an
        /// empty string, makes Text and HasHindi treat it as untranslated and use English.
        /// </summary>
        private static readonly Dictionary<string, string> Hindi = new Dictionary<string, string>
        {
            { "app.title", "EVRIVIK AI मेंटेनेंस — PC ऑप्टिमाइज़र" },
            { "nav.monitor", "लाइव मॉनिटर" },
            { "nav.disk", "डिस्क विश्लेषण" },
            { "nav.duplicates", "डुप्लिकेट खोजक" },
            { "nav.autocheck", "स्वचालित जाँच" },
            { "nav.cleanup", "सुरक्षित सफ़ाई" },
            { "nav.reports", "रिपोर्ट" },
            { "nav.history", "इतिहास" },
            { "nav.settings", "सेटिंग्स" },
            { "nav.updates", "अपडेट केंद्र" },
            { "theme.dark", "गहरा" },
            { "theme.light", "हल्का" },
            { "language.english", "अंग्रेज़ी" },
            { "language.hindi", "हिंदी" },
            { "disk.choose", "फ़ोल्डर चुनें" },
            { "disk.analyze", "फ़ोल्डर का विश्लेषण करें" },
            { "disk.cancel", "रद्द करें" },
            { "disk.filter", "फ़िल्टर" },
            { "cleanup.preview", "पूर्वावलोकन" },
            { "cleanup.selectAll", "सभी चुनें" },
            { "cleanup.selectNone", "कोई नहीं" },
            { "cleanup.recycle", "रीसायकल बिन में भेजें" },
            { "cleanup.intro", "पूर्वावलोकन में केवल पुरानी अस्थायी फ़ाइलें दिखती हैं। जब तक आप फ़ाइलें चुनकर RECYCLE नहीं लिखते, कुछ भी नहीं हटता।" },
            { "update.check", "अपडेट जाँचें" },
            { "update.download", "डाउनलोड और सत्यापन करें" },
            { "update.cancel", "डाउनलोड रद्द करें" },
            { "update.openFolder", "डाउनलोड फ़ोल्डर खोलें" },
            { "update.intro", "updates.example पर नया संस्करण जाँचें। कुछ भी अपने-आप इंस्टॉल नहीं होता।" },
            { "col.folder", "फ़ोल्डर" },
            { "col.size", "आकार" },
            { "col.share", "हिस्सा" },
            { "col.files", "फ़ाइलें" },
            { "col.largest", "सबसे बड़ी फ़ाइलें" },
            { "col.category", "श्रेणी" },
            { "col.modified", "अंतिम बदलाव" },
            { "col.move", "हटाएँ" },
            { "col.file", "फ़ाइल" },
            { "unit.days", "दिन" }
        };

        // Hindi for the canonical English report headings. Unmapped headings keep
        // their English text. Values are phrase-level translations, not word lookup.
        private static readonly Dictionary<string, string> HindiReport = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "EVRIVIK PC Maintenance Pro report", "EVRIVIK PC मेंटेनेंस प्रो रिपोर्ट" },
            { "System information", "सिस्टम जानकारी" },
            { "Drive space", "ड्राइव स्थान" },
            { "Health recommendations", "स्वास्थ्य सुझाव" },
            { "Storage analysis", "स्टोरेज विश्लेषण" },
            { "Duplicate scan results", "डुप्लिकेट स्कैन परिणाम" },
            { "Maintenance history", "रखरखाव इतिहास" },
            { "Internet diagnostics", "इंटरनेट जाँच" },
            { "Generated", "बनाया गया" }
        };

        // Hindi for dynamic recommendation / finding / evidence phrases. This is a
        // translation of complete sentences, not a word dictionary.
        private static readonly Dictionary<string, string> HindiPhrases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "PC Maintenance — Auto check", "PC मेंटेनेंस — स्वचालित जाँच" },
            { "Auto check", "स्वचालित जाँच" },
            { "Regularly finds duplicate copies and old temporary files. Nothing is removed until you review and approve.",
              "डुप्लिकेट प्रतियाँ और पुरानी अस्थायी फ़ाइलें नियमित रूप से खोजता है। आपकी समीक्षा और अनुमति के बिना कुछ नहीं हटाया जाता।" },
            { "Review duplicates…", "डुप्लिकेट देखें…" },
            { "Review junk files…", "बेकार फ़ाइलें देखें…" },
            { "Run check now", "अभी जाँच करें" },
            { "Cancel check", "जाँच रद्द करें" },
            { "Check automatically", "अपने-आप जाँच करें" },
            { "Also look for old temporary files", "पुरानी अस्थायी फ़ाइलें भी खोजें" },
            { "Add folder…", "फ़ोल्डर जोड़ें…" },
            { "Remove folder", "सूची से फ़ोल्डर हटाएँ" },
            { "Save schedule", "समय-सारणी सहेजें" },
            { "PC Maintenance — Duplicate files", "PC मेंटेनेंस — डुप्लिकेट फ़ाइलें" },
            { "Duplicate files", "डुप्लिकेट फ़ाइलें" },
            { "Tick the copies you want to remove. Leave at least one copy in each group.",
              "जिन प्रतियों को हटाना है उन्हें चुनें। हर समूह में कम से कम एक प्रति रहने दें।" },
            { "Scan all local drives", "सभी लोकल ड्राइव स्कैन करें" },
            { "Scan a folder…", "फ़ोल्डर स्कैन करें…" },
            { "Cancel scan", "स्कैन रद्द करें" },
            { "The scan compares file contents. Windows-managed folders and cloud placeholders are skipped.",
              "स्कैन फ़ाइलों की सामग्री की तुलना करता है। Windows के अपने फ़ोल्डर और क्लाउड प्लेसहोल्डर छोड़ दिए जाते हैं।" },
            { "Group", "समूह" },
            { "Size", "आकार" },
            { "Full path", "पूरा पाथ" },
            { "Select", "चुनें" },
            { "Review selected files…", "चुनी गई फ़ाइलें देखें…" },
            { "Recycle selected…", "चुनी गई फ़ाइलें रीसायकल करें…" },
            { "Move selected to folder…", "चुनी गई फ़ाइलें फ़ोल्डर में ले जाएँ…" },
            { "Allow and move", "अनुमति दें और ले जाएँ" },
            { "Choose the folder to move the selected copies into", "वह फ़ोल्डर चुनें जिसमें चुनी गई प्रतियाँ ले जानी हैं" },
            { "Approve selected duplicates", "चुनी गई डुप्लिकेट फ़ाइलें स्वीकृत करें" },
            { "Selected path", "चुना गया पाथ" },
            { "Allow and recycle", "अनुमति दें और रीसायकल करें" },
            { "Cancel", "रद्द करें" },
            { "Run health check", "स्वास्थ्य जाँच चलाएँ" },
            { "PC Maintenance - System health", "PC मेंटेनेंस - सिस्टम स्वास्थ्य" },
            { "System health advisor", "सिस्टम स्वास्थ्य सलाहकार" },
            { "Measures CPU, RAM, disk, free space and startup entries. Read-only: nothing is changed.",
              "CPU, RAM, डिस्क, खाली जगह और स्टार्टअप प्रविष्टियाँ मापता है। केवल पढ़ता है: कुछ भी नहीं बदलता।" },
            { "Area", "क्षेत्र" },
            { "Level", "स्तर" },
            { "Evidence", "प्रमाण" },
            { "Advice", "सलाह" },
            { "Maintenance history", "रखरखाव इतिहास" },
            { "Search", "खोजें" },
            { "Outcome", "परिणाम" },
            { "From", "से" },
            { "To", "तक" },
            { "Refresh", "रीफ़्रेश करें" },
            { "Export CSV", "CSV निर्यात करें" },
            { "Export HTML", "HTML निर्यात करें" },
            { "Clear history", "इतिहास साफ़ करें" },
            { "Time (UTC)", "समय (UTC)" },
            { "Operation / details", "कार्य / विवरण" },
            { "PC Maintenance - Internet diagnostics", "PC मेंटेनेंस - इंटरनेट जाँच" },
            { "Internet diagnostics", "इंटरनेट जाँच" },
            { "Run diagnostics", "जाँच चलाएँ" },
            { "Copy report", "रिपोर्ट कॉपी करें" },
            { "Checks adapters, name lookup, connection time and a secure web request. Nothing is changed.",
              "एडाप्टर, नाम खोज, कनेक्शन समय और एक सुरक्षित वेब अनुरोध जाँचता है। कुछ भी नहीं बदलता।" },
            { "Adapters", "एडाप्टर" },
            { "Adapter", "एडाप्टर" },
            { "Type", "प्रकार" },
            { "State", "स्थिति" },
            { "Speed", "गति" },
            { "IPv4 address", "IPv4 पता" },
            { "Check", "जाँच" },
            { "Recommendation", "सुझाव" },
            { "Settings", "सेटिंग्स" },
            { "Browse...", "ब्राउज़ करें..." },
            { "Language", "भाषा" },
            { "Theme", "थीम" },
            { "Monitor refresh interval", "मॉनिटर रीफ़्रेश अंतराल" },
            { "Report save folder (blank = Windows default)", "रिपोर्ट फ़ोल्डर (खाली = डिफ़ॉल्ट)" },
            { "Save", "सहेजें" },
            { "Restore defaults", "डिफ़ॉल्ट वापस लाएँ" },
            { "PC Maintenance - Startup Manager", "PC मेंटेनेंस - स्टार्टअप मैनेजर" },
            { "Startup Manager", "स्टार्टअप मैनेजर" },
            { "Reading startup entries...", "स्टार्टअप प्रविष्टियाँ पढ़ी जा रही हैं..." },
            { "Enable or disable selected", "चुनी गई प्रविष्टि चालू या बंद करें" },
            { "Open Windows startup settings", "Windows स्टार्टअप सेटिंग्स खोलें" },
            { "Name", "नाम" },
            { "Publisher", "प्रकाशक" },
            { "Source", "स्रोत" },
            { "Status", "स्थिति" },
            { "Command", "कमांड" },
            { "Performance Booster", "परफ़ॉर्मेंस बूस्टर" },
            { "RAM Booster", "RAM बूस्टर" },
            { "Internet Booster", "इंटरनेट बूस्टर" },
            { "App", "ऐप" },
            { "Working set", "उपयोग की गई मेमोरी" },
            { "Window title", "विंडो शीर्षक" },
            { "Result", "नतीजा" },
            { "Details", "विवरण" },
            { "Run checks", "जाँच चलाएँ" },
            { "Analyze My PC", "मेरे PC का विश्लेषण करें" },
            { "Windows Storage", "Windows स्टोरेज" },
            { "Optimize Drives", "ड्राइव ऑप्टिमाइज़ करें" },
            { "Disk Management", "डिस्क प्रबंधन" },
            { "Startup apps", "स्टार्टअप ऐप्स" },
            { "Request app to close", "ऐप को बंद होने का अनुरोध करें" },
            { "Task Manager", "टास्क मैनेजर" },
            { "Clear DNS cache", "DNS कैश साफ़ करें" },
            { "Network settings", "नेटवर्क सेटिंग्स" },
            { "Export report", "रिपोर्ट निर्यात करें" },
            { "Save as HTML", "HTML के रूप में सहेजें" },
            { "Save as PDF", "PDF के रूप में सहेजें" },
            { "Save as CSV", "CSV के रूप में सहेजें" },
            { "Print (HTML to PDF)", "प्रिंट करें (HTML से PDF)" },
            { "Close", "बंद करें" },
            { "Preview only. Nothing is saved until you choose a file.",
              "केवल पूर्वावलोकन। फ़ाइल चुनने तक कुछ भी सहेजा नहीं जाता।" },
            { "PC Maintenance - Live resource monitor", "PC मेंटेनेंस - लाइव संसाधन मॉनिटर" },
            { "Live resource monitor", "लाइव संसाधन मॉनिटर" },
            { "Refresh every", "रीफ़्रेश अंतराल" },
            { "Pause", "रोकें" },
            { "CPU, last 60 readings", "CPU, पिछली 60 रीडिंग" },
            { "Memory used, last 60 readings", "उपयोग की गई मेमोरी, पिछली 60 रीडिंग" },
            { "Application", "ऐप्लिकेशन" },
            { "Memory", "मेमोरी" }
        };
    }

    // Keeps user-facing text free of avoidable identity details: personal paths,
    // user names and direct contact details are redacted.
    internal static class Privacy
    {
        // An email pattern, for when a diagnostic message embeds a contact address.
        private static readonly Regex Email = new Regex(
            @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
            RegexOptions.Compiled);

        // An IPv4 address keeps only its first two octets, so a reader can still tell
        // what network a log line refers to; the rest is masked.
        private static readonly Regex Ipv4 = new Regex(
            @"(?<![0-9])(?<a>[0-9]{1,3})\.(?<b>[0-9]{1,3})\.[0-9]{1,3}\.[0-9]{1,3}(?![0-9])",
            RegexOptions.Compiled);

        // Removes the profile root and the user name from a string.
        internal static string Redact(string text, string userName, string userProfile)
        {
            // A null input becomes an empty string and an empty input is returned as it is.
            // Callers therefore always receive a non-null result, and no replacement runs on empty
            // text.
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            string result = text;

            if (!string.IsNullOrEmpty(userProfile))
            {
                // Trailing separators are dropped, so a profile given as C:\Users\demo\ still
                // matches C:\Users\demo inside the text. A profile made only of separators trims
                // to nothing and skips this step.
                string trimmed = userProfile.TrimEnd('\\', '/');
                if (trimmed.Length > 0)
                {
                    // Replace the profile root first, or the user name inside it would
                    // be removed and the rest of the path would no longer match.
                    var builder = new StringBuilder();
                    // index marks the first character of result that has not yet been copied into
                    // the builder.
                    int index = 0;
                    int found;
                    while ((found = result.IndexOf(trimmed, index, StringComparison.OrdinalIgnoreCase)) >= 0)
                    {
                        builder.Append(result, index, found - index);
                        builder.Append("%USERPROFILE%");
                        index = found + trimmed.Length;
                    }
                    // Copies whatever follows the last match, or the whole string when there was
                    // no match, so text outside the profile root is preserved exactly.
                    builder.Append(result, index, result.Length - index);
                    result = builder.ToString();
                }
            }

            // Addresses go before the user name, whose replacement would otherwise break an
            // address that starts with it and leave its domain in the text.
            result = Email.Replace(result, "<email>");

            // A bare user name can still appear where the profile-root replacement
            // does not reach.
            if (!string.IsNullOrEmpty(userName) && userName.Length >= 2)
            {
                // Escape makes characters such as dots in the name match literally. The length
                // check above skips one-character names, which would otherwise replace that letter
                // everywhere. Matching ignores case and is not limited to whole words, so every
                // occurrence, even inside a longer word, becomes <user>. The placeholders put in
                // above match first, exactly, and stay whole, so a name such as "User" leaves
                // %USERPROFILE% as it is.
                result = Regex.Replace(
                    result,
                    "(?-i:%USERPROFILE%|<email>)|" + Regex.Escape(userName),
                    m => m.Value == "%USERPROFILE%" || m.Value == "<email>" ? m.Value : "<user>",
                    RegexOptions.IgnoreCase);
            }

            result = Ipv4.Replace(result, m => m.Groups["a"].Value + "." + m.Groups["b"].Value + ".x.x");

            return result;
        }
    }
}
