/*
 * Plain data holders that describe game settings files: each file lists sections, each section is
 * matched by a regex and carries required and optional parameter patterns, and both pattern lists
 * start empty rather than null.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TELVIRIX.Core.TELVIRIX.Config
{
    public class FileSection
    {
        public string SectionName { get; set; }
        public Regex Regex { get; set; }
        public List<Regex> RequiredParameters { get; set; } = new List<Regex>();
        public List<Regex> OptionalParameters { get; set; } = new List<Regex>();
    }

    public class SettingsFile
    {
        public string FileName { get; set; }
        public bool ContainsResolution { get; set; }
        public List<FileSection> FileSections { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null, unlike FileSections, which has no
        /// initializer.
        /// </summary>
        public string OverridenRelativePath { get; set; } = string.Empty;

    }
}
