// Stands in for the Windows Runtime's Windows.Globalization.Language and
// Windows.System.UserProfile.GlobalizationPreferences (the user's languages), read from the POSIX
// environment.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag)
        {
            if (string.IsNullOrEmpty(languageTag))
                throw new ArgumentException("A language tag is needed.", nameof(languageTag));

            LanguageTag = languageTag;
        }

        public string LanguageTag { get; }
    }
}

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        /// <summary>
        /// The user's languages, most preferred first, as BCP-47 tags: from LANGUAGE
        /// (colon-separated) or else LANG, else the current UI culture. Never empty; C and POSIX
        /// count as unset.
        /// </summary>
        public static IReadOnlyList<string> Languages
        {
            get
            {
                var languages = new List<string>();
                foreach (var entry in (Environment.GetEnvironmentVariable("LANGUAGE") ?? "").Split(':'))
                {
                    AddTag(languages, entry);
                }

                if (languages.Count == 0)
                    AddTag(languages, Environment.GetEnvironmentVariable("LANG"));

                if (languages.Count == 0)
                {
                    var name = CultureInfo.CurrentUICulture.Name;
                    languages.Add(string.IsNullOrEmpty(name) ? "en-US" : name);
                }

                return languages.AsReadOnly();
            }
        }

        /// <summary>
        /// zh_CN.UTF-8 gives zh-CN: the .encoding and @modifier are dropped, and _ becomes -.
        /// </summary>
        private static void AddTag(List<string> languages, string locale)
        {
            if (string.IsNullOrEmpty(locale))
                return;

            var end = locale.IndexOfAny(new[] { '.', '@' });
            var tag = (end < 0 ? locale : locale.Substring(0, end)).Replace('_', '-').Trim();
            if (tag.Length == 0 || tag == "C" || tag == "POSIX")
                return;

            if (!languages.Contains(tag))
                languages.Add(tag);
        }
    }
}
