/*
 * Declares the INI values the client manages, the per-value check result and the built-in default
 * rule set. Each rule names a file, section, key, expected value, category and repair flag. Create
 * fills the defaults with six rules, all in Skyrim.ini, in the localization, fonts and resources
 * categories. A new SkyrimManagedSettingsRules gets the documents subfolder and inspected file
 * list, but its rule list stays empty unless filled, as Create does.
 */
namespace SolmeDor
{
    public sealed class SkyrimManagedIniRule
    {
        public string File { get; set; } = "Skyrim.ini";
        public string Section { get; set; } = "";
        public string Key { get; set; } = "";
        public string ExpectedValue { get; set; } = "";
        /// <summary>
        /// A rule built without setting these targets Skyrim.ini, falls in the resources category
        /// and is repairable.
        /// </summary>
        public string Category { get; set; } = "resources";
        public bool Repair { get; set; } = true;
    }

    public sealed class SkyrimManagedSettingCheck
    {
        public bool Exists { get; set; }
        public bool Matches { get; set; }
        public string File { get; set; } = "";
        public string Section { get; set; } = "";
        public string Key { get; set; } = "";
        public string Category { get; set; } = "";
        public string ExpectedValue { get; set; } = "";
        public string ActualValue { get; set; } = "";
    }

    internal static class SkyrimManagedSettingsDefaults
    {
        /// <summary>
        /// The expected value is this whole comma-separated string, archive names in this order.
        /// </summary>
        internal const string ArchiveList =
            "Skyrim - Misc.bsa, Skyrim - Shaders.bsa, Skyrim - Interface.bsa, " +
            "Skyrim - Animations.bsa, Skyrim - Meshes0.bsa, Skyrim - Meshes1.bsa, " +
            "Skyrim - Sounds.bsa";
        internal const string ArchiveList2 =
            "Skyrim - Voices_ru0.bsa, Skyrim - Textures0.bsa, Skyrim - Textures1.bsa, " +
            "Skyrim - Textures2.bsa, Skyrim - Textures3.bsa, Skyrim - Textures4.bsa, " +
            "Skyrim - Textures5.bsa, Skyrim - Textures6.bsa, Skyrim - Textures7.bsa, " +
            "Skyrim - Textures8.bsa";

        /// <summary>
        /// The rules class's other defaults, the documents subfolder and inspected files, are kept
        /// because only CriticalValues is set here.
        /// </summary>
        internal static SkyrimManagedSettingsRules Create()
        {
            return new SkyrimManagedSettingsRules
            {
                CriticalValues = new List<SkyrimManagedIniRule>
                {
                    Rule("General", "sLanguage", "RUSSIAN", "localization"),
                    Rule("Fonts", "sFontConfigFile", "Interface\\FontConfig_ru.txt", "fonts"),
                    Rule("Archive", "bInvalidateOlderFiles", "1", "resources"),
                    Rule("Archive", "sResourceDataDirsFinal", "", "resources"),
                    Rule("Archive", "sResourceArchiveList", ArchiveList, "resources"),
                    Rule("Archive", "sResourceArchiveList2", ArchiveList2, "resources")
                }
            };
        }

        /// <summary>
        /// Every default rule is in Skyrim.ini and marked for repair; only section, key, value and
        /// category vary.
        /// </summary>
        private static SkyrimManagedIniRule Rule(string section, string key, string value, string category)
        {
            return new SkyrimManagedIniRule
            {
                File = "Skyrim.ini",
                Section = section,
                Key = key,
                ExpectedValue = value,
                Category = category,
                Repair = true
            };
        }
    }

    public sealed class SkyrimManagedSettingsRules
    {
        public string DocumentsRelativePath { get; set; } =
            "My Games\\Skyrim Special Edition";
        /// <summary>
        /// Three files are listed for inspection, although every default rule targets only
        /// Skyrim.ini.
        /// </summary>
        public List<string> InspectedFiles { get; set; } = new()
        {
            "Skyrim.ini", "SkyrimPrefs.ini", "SkyrimCustom.ini"
        };
        /// <summary>
        /// Empty unless filled; RecordManagedLaunch falls back to Create only when no rules object
        /// is passed.
        /// </summary>
        public List<SkyrimManagedIniRule> CriticalValues { get; set; } = new();
    }
}
