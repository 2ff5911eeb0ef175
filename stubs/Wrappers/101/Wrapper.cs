// Stand-in wrapper of the sample title 101 (Sample Racer): its settings.ini, beside the game's executable,
// is merged with the profile by regex, resolution included.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.TELVIRIX;
using TELVIRIX.Core.TELVIRIX.Config;

namespace TELVIRIX
{
    public class Wrapper : TelvirixBaseConfig
    {
        public Wrapper(TelvirixConfiguration telvirixConfiguration) : base(telvirixConfiguration)
        {
        }

        protected override int TitleId => 101;

        protected override List<SettingsFile> GameSettingFiles => new List<SettingsFile>
        {
            new SettingsFile
            {
                FileName = "settings.ini",
                ContainsResolution = true,
                FileSections = new List<FileSection>
                {
                    new FileSection
                    {
                        SectionName = "Graphics",
                        Regex = new Regex(@"(\[Graphics\])((?:\n[^\[\n]+)*)(\n*)"),
                        RequiredParameters = { new Regex(@"\nQuality=\w+"), new Regex(@"\nShadows=\w+") },
                        OptionalParameters = { new Regex(@"\nAntiAliasing=\w+"), new Regex(@"\nMotionBlur=\w+") }
                    }
                }
            }
        };

        protected override Regex ResolutionWidthRegex => new Regex(@"(ResolutionWidth=)(\d+)(\b)");
        protected override Regex ResolutionHeightRegex => new Regex(@"(ResolutionHeight=)(\d+)(\b)");
        protected override Regex ResolutionScalingRegex => new Regex(string.Empty);

        internal override ReturnCode SetUserSettingsDirectory()
        {
            UserSettingsDirectories = new List<string> { Path.GetDirectoryName(ExecutableLocation) };
            return ReturnCode.OK;
        }
    }
}
