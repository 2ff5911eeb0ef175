/*
 * Checks the handshake of the wrapper base class TelvirixBaseConfig. A wrapper built on a fresh
 * folder already reports HandshakeSuccessful, and its answer to the folder's current token
 * decrypts to a reply starting with GCPVALUE_. A token stamped two minutes ago, one with another
 * prefix, and one that is not encrypted all get a reply without that value and leave the flag
 * false. After that, ApplySettings is refused with WRAPPER_HANDSHAKE_FAILED.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.Protection;
using TELVIRIX.Core.TELVIRIX;
using TELVIRIX.Core.TELVIRIX.Config;
using Xunit;
using static TELVIRIX.Core.Tests.Sandbox;

namespace TELVIRIX.Core.Tests
{
    public class HandshakeTests
    {
        /// <summary>
        /// The smallest concrete wrapper that lets the base class be built: no settings files and
        /// empty patterns.
        /// </summary>
        private class Wrapper : TelvirixBaseConfig
        {
            public Wrapper(TelvirixConfiguration configuration) : base(configuration)
            {
            }

            protected override int TitleId => 1;
            protected override List<SettingsFile> GameSettingFiles => new List<SettingsFile>();
            protected override Regex ResolutionWidthRegex => new Regex(string.Empty);
            protected override Regex ResolutionHeightRegex => new Regex(string.Empty);
            internal override ReturnCode SetUserSettingsDirectory() => ReturnCode.OK;
        }

        [Fact]
        public void The_wrapper_accepts_the_current_token_and_refuses_a_stale_or_foreign_one()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvirix-hs-" + Guid.NewGuid().ToString("N"))).FullName;
            var wrapper = new Wrapper(new TelvirixConfiguration(dir));
            Assert.True(wrapper.HandshakeSuccessful);
            Assert.StartsWith("GCPVALUE_", Encryption.Decrypt(wrapper.Handshake(new CredentialManager(dir).HandshakeToken)));

            foreach (string token in new[]
                     {
                         Encryption.Encrypt($"AGSVALUE_{DateTime.Now.AddMinutes(-2):yyyy-MM-dd HH-mm-ss}"),
                         Encryption.Encrypt($"OTHERVALUE_{DateTime.Now:yyyy-MM-dd HH-mm-ss}"),
                         "not a token"
                     })
            {
                // Resets the flag before each token so the assertion shows that this token did not
                // set it back to true.
                wrapper.HandshakeSuccessful = false;
                Assert.DoesNotContain("GCPVALUE", Encryption.Decrypt(wrapper.Handshake(token)));
                Assert.False(wrapper.HandshakeSuccessful);
            }

            AssertCode(ReturnCode.WRAPPER_HANDSHAKE_FAILED, wrapper.ApplySettings(1));
            Directory.Delete(dir, true);
        }
    }
}
