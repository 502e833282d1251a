/*
 * Gives each test its own empty settings folder, then checks that saving and loading keep values
 * and that defaults fill any gaps.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace PelteTor.Tests
{
    /// <summary>Points Settings.Dir (the user's application data) at a fresh temporary folder.</summary>
    public class TempAppData : IDisposable
    {
        /// <summary>
        /// The value from before the test is kept so that Dispose can put it back.
        /// </summary>
        readonly string _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "peltetor-test-" + Guid.NewGuid().ToString("N"));
        public TempAppData()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            // Fails early if Settings.Dir does not follow XDG_CONFIG_HOME.
            Assert.StartsWith(Root, Settings.Dir);
        }
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
            Directory.Delete(Root, true);
        }
    }

    public class SettingsTests : TempAppData
    {
        static readonly FieldInfo[] Fields = typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance);

        [Fact]
        public void SaveThenLoadKeepsEveryField()
        {
            Settings.Load();
            var s = Settings.Current;
            // Each long field gets its own value, starting at 2^40, which is beyond the int range.
            // Each bool is flipped from its current value. Each string gets its field name, a
            // quote, a non-ASCII letter and a newline, so escaping is exercised.
            long n = 1L << 40;
            foreach (var f in Fields)
                f.SetValue(s, f.FieldType == typeof(long) ? n++ : f.FieldType == typeof(bool) ? (object)!(bool)f.GetValue(s) : f.Name + " \"ü\"\n");
            s.Save();
            Assert.True(File.Exists(Path.Combine(Settings.Dir, "settings.json")));
            Settings.Load();
            // Load replaces Current with a new instance, so the comparison below reads values from
            // disk rather than from the same object.
            Assert.NotSame(s, Settings.Current);
            foreach (var f in Fields) Assert.Equal(f.GetValue(s), f.GetValue(Settings.Current));
        }

        /// <summary>
        /// The cases are no file at all, truncated JSON, and an array where an object is expected.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("{\"Server\":\"http://x\",")]
        [InlineData("[]")]
        public void MissingOrBrokenFileGivesTheDefaults(string content)
        {
            if (content != null) { Directory.CreateDirectory(Settings.Dir); File.WriteAllText(Path.Combine(Settings.Dir, "settings.json"), content); }
            Settings.Load();
            var s = Settings.Current;
            Assert.Equal("http://localhost:5080", s.Server);
            Assert.True(s.Notify);
            Assert.False(s.TrayHintShown);
            Assert.Equal(0L, s.DeviceId);
            Assert.Equal("", s.Token);
        }

        [Fact]
        public void AFileWithSomeKeysKeepsTheDefaultsOfTheOthers()
        {
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllText(Path.Combine(Settings.Dir, "settings.json"), "{\"Server\":\"http://127.0.0.1:5080\",\"DeviceId\":12,\"Notify\":false}");
            Settings.Load();
            Assert.Equal("http://127.0.0.1:5080", Settings.Current.Server);
            Assert.Equal(12L, Settings.Current.DeviceId);
            Assert.False(Settings.Current.Notify);
            // Lang is absent from the file, so it keeps its default of "".
            Assert.Equal("", Settings.Current.Lang);
        }

        [Fact]
        public void RemoteHelpFindsTheSavedRustDesk()
        {
            // Find gives null while Settings.Dir holds no rustdesk.exe, and the file's path once
            // it exists.
            Assert.Null(RemoteHelp.Find());
            Directory.CreateDirectory(Settings.Dir);
            string exe = Path.Combine(Settings.Dir, "rustdesk.exe");
            File.WriteAllBytes(exe, new byte[] { 0x4D, 0x5A });
            Assert.Equal(exe, RemoteHelp.Find());
        }
    }
}
