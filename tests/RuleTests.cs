/*
 * These tests check, one rule at a time, the parts the jobs rest on: option parsing and quoting,
 * exit codes, the choice and checks of an install folder, finding an existing install, and
 * choosing the language. The pure rules are called directly on Options and InstallLocation. Exit
 * codes and the language are checked by running the program's Main in this process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The rules that the jobs rest on: the command line, the exit codes, where to install, and the language.
/// </summary>
public class RuleTests {
    static int Main(params string[] args) {
        // The entry point is invoked through reflection, so Main runs in this process and its code
        // is returned directly.
        return (int)typeof(InstallerForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    [Fact]
    public void AnOptionTakesTheNextTokenUnlessItIsAnotherOption() {
        Options options = Options.Parse(new[] { "--start", "--state-dir", "D", "--ui", "--no-activate" });
        Assert.True(options.Has("--start"));
        Assert.True(options.Has("--no-activate"));
        // Option names match regardless of case.
        Assert.Equal("D", options.Required("--STATE-DIR"));
        // --ui is followed by an option, so it is a flag with no value.
        Assert.Throws<ArgumentException>(() => options.Required("--ui"));
        Assert.Throws<ArgumentException>(() => options.Required("--disk-name"));
        // ReplaceFlag swaps --start for --window and quotes every token, escaping inner quotes
        // with a backslash, so a "b" becomes "a \"b\"".
        Assert.Equal("\"--window\" \"--state-dir\" \"a \\\"b\\\"\"",
            Options.Parse(new[] { "--start", "--state-dir", "a \"b\"" }).ReplaceFlag("--start", "--window", new Dictionary<string, string>()));
    }

    [Fact]
    public void NoKnownCommandGives2AndAMissingOptionGives1() {
        // With no known command the program returns 2; --install without --script returns 1.
        Assert.Equal(2, Main("--state-dir", "D"));
        Assert.Equal(1, Main("--install", "--state-dir", Path.GetTempPath()));
    }

    [Fact]
    public void AChosenFolderGetsTheProductsNameUnlessItIsAlreadyThatFolder() {
        Assert.Equal("/data/Apps/m7bok", InstallLocation.ForChoice("/data/Apps", "m7bok"));
        // The last folder already equals the product name, ignoring case, so nothing is appended.
        Assert.Equal("/data/Apps/M7BOK", InstallLocation.ForChoice("/data/Apps/M7BOK", "m7bok"));
    }

    [Fact]
    public void AnInstallRootIsRefusedForItsProblems() {
        using (var dir = new Scratch()) {
            Assert.Equal("Choose a folder on a drive in this computer.", InstallLocation.Problem("relative/m7bok", true));
            Assert.Equal("This path is too long. Choose a folder closer to the top of the drive.",
                InstallLocation.Problem(dir[new string('a', 100)], true));
            dir.Write("full/stray.txt", "");
            // With false the problem text comes back in Arabic.
            Assert.Equal("هذا المجلد فيه ملفات أخرى. اختر مكاناً آخر.", InstallLocation.Problem(dir["full"], false));
            // The product's own folder may be installed again; a folder not made yet is checked where it would be.
            dir.Write("installed/updates/current.json", "{}");
            Assert.Null(InstallLocation.Problem(dir["installed"], true));
            Assert.Null(InstallLocation.Problem(dir["new/m7bok"], true));
            // "new" does not exist, so the nearest existing folder is the Scratch root.
            Assert.Equal(dir.Root, InstallLocation.NearestExisting(dir["new/m7bok"]));
        }
    }

    [Fact]
    public void AnExistingInstallIsFoundInTheRegistryElseInLocalAppData() {
        using (var dir = new Scratch()) {
            dir.Env("XDG_DATA_HOME", dir["data"]);
            string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + dir.Name;
            try {
                // No registry record and no current.json give null.
                Assert.Null(InstallLocation.Existing(dir.Name));
                dir.Write("data/" + dir.Name + "/updates/current.json", "{}");
                Assert.Equal(dir["data/" + dir.Name], InstallLocation.Existing(dir.Name));
                using (RegistryKey record = Registry.CurrentUser.CreateSubKey(key)) record.SetValue("InstallLocation", dir["elsewhere"]);
                // A record whose folder holds no install is passed over.
                Assert.Equal(dir["data/" + dir.Name], InstallLocation.Existing(dir.Name));
                dir.Write("elsewhere/updates/current.json", "{}");
                Assert.Equal(dir["elsewhere"], InstallLocation.Existing(dir.Name));
                Assert.Equal(Path.Combine(dir["data"], "Programs", dir.Name), InstallLocation.Default(dir.Name));
            } finally {
                // Passing false makes the delete succeed quietly when the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }
    }

    [Fact]
    public void TheLanguageIsTheStoredChoiceIfKnownElseTheUserInterfaces() {
        // Each case lists the stored file, the UI culture and the expected language. The unknown
        // "fr" falls back to ar-SA and gives Arabic, a stored "en" wins over ar-SA, and no file
        // with en-US gives English.
        foreach (var test in new[] { new[] { "{\"choice\":\"fr\"}", "ar-SA", "ar" }, new[] { "{\"choice\":\"en\"}", "ar-SA", "en" }, new[] { null, "en-US", "en" } }) {
            using (var dir = new Scratch()) {
                dir.Env(dir.Var, dir["root"]);
                if (test[0] != null) dir.Write("root/ui-language.json", test[0]);
                using (var app = new App(CultureInfo.GetCultureInfo(test[1]), dir.Command("--window"))) {
                    app.Until(f => f.Text == (test[2] == "ar" ? "محبوك" : "m7bok"));
                }
            }
        }
    }
}
