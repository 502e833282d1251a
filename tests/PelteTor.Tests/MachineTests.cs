/*
 * Runs the real information collector and screen capture on the test machine, so the results
 * depend on its hardware.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PelteTor.Tests
{
    public class MachineTests
    {
        [Fact]
        public void CollectGivesTheRowsItCanReadEachOnce()
        {
            // English is set because the uptime pattern checked below uses the English units d, h
            // and min.
            Loc.I.SetLang("en");
            try
            {
                var rows = SysInfo.Collect();
                var keys = rows.Select(r => r.Key).ToList();
                Assert.Equal(keys.Distinct().Count(), keys.Count);
                Assert.All(keys, k => Assert.True(SysInfo.Icons.ContainsKey(k), k));
                Assert.All(rows, r => Assert.False(string.IsNullOrWhiteSpace(r.Value), r.Key));
                var d = rows.ToDictionary(r => r.Key, r => r.Value);
                Assert.Equal(System.Environment.MachineName, d["machine"]);
                Assert.Equal(System.Environment.UserName, d["user"]);
                Assert.Matches(new Regex(@"^\d+ d \d+ h \d+ min$"), d["uptime"]);
                Assert.Matches(new Regex(@"^\d+×\d+"), d["screen"]);
                Assert.Matches(new Regex(@"^\S+ [\d.]+ / [\d.]+ GB"), d["disks"]);
                Assert.Contains(SysInfo.OsShort(), d["os"]);
            }
            finally { Loc.I.SetLang("ru"); }
        }

        [Fact]
        public void CaptureJpegIsAJpegAsLargeAsTheScreen()
        {
            byte[] jpg = Screenshot.CaptureJpeg();
            // A JPEG stream starts with the bytes FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpg.Take(2).ToArray());
            using (var img = Image.FromStream(new MemoryStream(jpg)))
            {
                // The image must cover the virtual screen, which spans all monitors.
                Assert.Equal(System.Windows.Forms.SystemInformation.VirtualScreen.Size, img.Size);
            }
        }
    }
}
