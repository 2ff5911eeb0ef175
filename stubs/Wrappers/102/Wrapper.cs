// Stand-in wrapper of the sample title 102 (Sample Shooter): its config.cfg, beside the game's executable,
// is replaced whole by the profile's.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.TELVIRIX;
using TELVIRIX.Core.TELVIRIX.Config;

namespace TELVIRIX
{
    public class Wrapper : TelvirixReplaceConfig
    {
        public Wrapper(TelvirixConfiguration telvirixConfiguration) : base(telvirixConfiguration)
        {
        }

        protected override int TitleId => 102;

        protected override List<SettingsFile> GameSettingFiles => new List<SettingsFile>
        {
            new SettingsFile
            {
                FileName = "config.cfg",
                FileSections = new List<FileSection>
                {
                    new FileSection
                    {
                        SectionName = "Video",
                        Regex = new Regex(@"(\[Video\])((?:\n[^\[\n]+)*)(\n*)"),
                        RequiredParameters = { new Regex(@"\ntexture_quality=\w+"), new Regex(@"\nvsync=\d") }
                    }
                }
            }
        };

        protected override Regex ResolutionWidthRegex => new Regex(@"(width=)(\d+)(\b)");
        protected override Regex ResolutionHeightRegex => new Regex(@"(height=)(\d+)(\b)");

        internal override ReturnCode SetUserSettingsDirectory()
        {
            UserSettingsDirectories = new List<string> { Path.GetDirectoryName(ExecutableLocation) };
            return ReturnCode.OK;
        }
    }
}
