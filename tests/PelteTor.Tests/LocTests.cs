/*
 * Checks how the language table falls back, and that every key the UI uses has a text in each of
 * the three languages.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PelteTor.Tests
{
    public class LocTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes each test instance, so the language is reset to ru after every test here.
        /// </summary>
        public void Dispose() { Loc.I.SetLang("ru"); }

        [Fact]
        public void LanguageFallsBackToEnglishAndUnknownKeysComeBackAsThemselves()
        {
            Loc.I.SetLang("ka");
            Assert.Equal("ჩაკეცვა", Loc.T("minimize"));
            // An unknown language and a null language both become en. An unknown key comes back as
            // the key itself.
            Loc.I.SetLang("de");
            Assert.Equal("en", Loc.I.Lang);
            Assert.Equal("Minimize", Loc.T("minimize"));
            Loc.I.SetLang(null);
            Assert.Equal("en", Loc.I.Lang);
            Assert.Equal("no_such_key", Loc.T("no_such_key"));
            Assert.Equal("PelteTor, version 1.2.0", Loc.F("version", "1.2.0"));
            Loc.I.SetLang("ru");
            Assert.Equal("Свернуть", Loc.I["minimize"]);
        }

        static string Src(string file)
        {
            // Walks up from the test output folder until it finds a folder with src/file, so the
            // test reads the real sources.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "src", file))) return File.ReadAllText(Path.Combine(d.FullName, "src", file));
            throw new FileNotFoundException(file);
        }

        [Fact]
        public void EveryKeyTheWindowAndCodeUseIsInTheTableInEachLanguage()
        {
            // Gathers keys from the XAML bindings and from Loc.T and Loc.F calls in three source
            // files. The bare prefix "si_" is built up in code, so it is swapped for one key per
            // SysInfo.Icons entry.
            var keys = Regex.Matches(Src("MainWindow.xaml"), @"\[(\w+)\], Source=").Cast<Match>().Select(m => m.Groups[1].Value)
                .Concat(new[] { "App.cs", "MainWindow.xaml.cs", "PelteTor.cs" }.SelectMany(f => Regex.Matches(Src(f), "Loc\\.[TF]\\(\"(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value)))
                .Where(k => k != "si_")
                .Concat(SysInfo.Icons.Keys.Select(k => "si_" + k))
                .Distinct().ToList();
            // These two checks stop the regexes from silently matching nothing.
            Assert.Contains("tagline", keys);
            Assert.Contains("rs3_d", keys);
            foreach (var lang in new[] { "ka", "ru", "en" })
            {
                Loc.I.SetLang(lang);
                // Comparing with "" makes a failure list the missing keys by name.
                Assert.Equal("", string.Join(" ", keys.Where(k => string.IsNullOrEmpty(Loc.T(k)) || Loc.T(k) == k)));
            }
        }
    }
}
