using System;
using System.IO;
using System.Linq;
using Melon;
using SnarlOSD;
using SnarlSupport;
using Xunit;

namespace Snarl.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void FailuresAreNegativeAndNamedByTheirPositiveTwin()
        {
            foreach (SnarlStatusCodes code in Enum.GetValues(typeof(SnarlStatusCodes)))
            {
                if (code == SnarlStatusCodes.Success)
                    continue;

                Assert.True((int)code < 0, code + " must be negative: a positive result is a token");
                Assert.False(int.TryParse(General.StatusName(code), out _), code + " has no twin in StatusCodes");
            }
        }

        [Fact]
        public void OsdCallbackMessagesMapOntoNotificationEvents()
        {
            var codes = Enumerable.Range(1065, 9).Select(msg => OSD.CovertToStatusCode((OSDNotificationCodes)msg)).ToList();

            Assert.All(codes, c => Assert.InRange((int)c, -309, -301));
            Assert.Equal(SnarlStatusCodes.NotificationInvoked, OSD.CovertToStatusCode(OSDNotificationCodes.Invoked));
            Assert.Equal(SnarlStatusCodes.NotificationExpired, OSD.CovertToStatusCode(OSDNotificationCodes.Expired));
            Assert.Equal(SnarlStatusCodes.NotificationDismissed, OSD.CovertToStatusCode(OSDNotificationCodes.Closed));
            Assert.Equal(SnarlStatusCodes.ActionSelected, OSD.CovertToStatusCode(OSDNotificationCodes.ActionSelected));
            Assert.Equal(SnarlStatusCodes.NotificationSnoozed, OSD.CovertToStatusCode(OSDNotificationCodes.Snoozed));
        }

        [Fact]
        public void QueryParamsAreDecodedAndTheLaterDuplicateWins()
        {
            var q = WebHttpUtility.GetQueryParams("?title=Hi%20there&enabled=0&enabled=1&empty=");

            Assert.Equal("Hi there", q["title"]);
            Assert.Equal("1", q["enabled"]);
            Assert.Equal("", q["empty"]);
            Assert.Empty(WebHttpUtility.GetQueryParams(""));
        }

        [Fact]
        public void AdminPathsArePoppedSegmentBySegment()
        {
            var uri = new WebHttpUtility.Uri("/network/forwards/abc/", "?x=a%26b");

            Assert.Equal("network", uri.Pop());
            Assert.Equal("forwards", uri.Pop());
            Assert.Equal("/network/forwards", uri.BreadcrumbTrail);
            Assert.Equal("abc", uri.Pop());
            Assert.Equal("", uri.Next);
            Assert.Equal("", uri.Pop());
            Assert.Equal("a%26b", uri.Query["x"]);

            var raw = new WebHttpUtility.UriWithPath("/v1/notify?title=hi");
            Assert.Equal("v1", raw.Pop());
            Assert.Equal("notify?title=hi", raw.ToString());
        }

        [Fact]
        public void IniFilesFollowTheWin32Rules()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rc");
            var ini = new Snarl50.IniFile(path);
            Assert.False(ini.Exists);
            Assert.Equal("", ini.Read("missing", "general"));

            ini.Write("Name", "Snarl", "General");
            Assert.True(ini.Exists);
            Assert.Equal("Snarl", ini.Read("name", "general"));

            ini.Write("other", "1", "second");
            Assert.Equal(new[] { "General", "second" }, ini.GetSections());
            Assert.Equal("Snarl", ini.GetSectionContent("general")["Name"]);

            ini.DeleteKey("name", "general");
            Assert.Equal("", ini.Read("name", "general"));
            ini.DeleteSection("second");
            Assert.DoesNotContain("second", ini.GetSections());
            File.Delete(path);
        }
    }
}
