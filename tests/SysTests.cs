/*
 * Checks the helpers the setup checks rely on: Checks.IniGet and IniSet on INI text, the Steam
 * path, account and library lookups in Sys, Sys.FindAc and FindCm, and the State key store.
 * Registry values and files are staged through Pc before each call. State's cached data field is
 * cleared by reflection so the file is read again.
 */
using System.IO;
using System.Reflection;
using MelnoLor;
using Xunit;

// The rules the checks rest on: INI editing, Steam's files, finding AC and CM, the state file.
public class SysTests
{
    [Fact]
    public void IniGetAndSet()
    {
        // Every section named perf, in any case, is searched. The spaces and the trailing ; note
        // are cut from the value, and X, which comes before any section, is not found under PERF.
        var text = "X=0\r\n[perf]\r\nA = 8 ; note\r\n[Other]\r\nA=1\r\n[PERF]\r\nB=2\r\n";
        Assert.Equal("8", Checks.IniGet(text, "PERF", "a"));
        Assert.Equal("2", Checks.IniGet(text, "PERF", "B"));
        Assert.Null(Checks.IniGet(text, "PERF", "X"));
        // Set replaces the first match in place, rewrites the line without spaces and drops the
        // note.
        Assert.Equal("X=0\r\n[perf]\r\nA=5\r\n[Other]\r\nA=1\r\n[PERF]\r\nB=2\r\n", Checks.IniSet(text, "PERF", "A", "5"));
        // A new key goes after the section's last entry, before the blank line, and the whole
        // output switches to CRLF.
        Assert.Equal("[A]\r\nX=1\r\nY=2\r\n\r\n[B]", Checks.IniSet("[A]\nX=1\n\n[B]", "A", "Y", "2"));
        // A missing section is appended at the end, after a blank line.
        Assert.Equal("\r\n[PERFORMANCE]\r\nK=v\r\n", Checks.IniSet("", "PERFORMANCE", "K", "v"));
        Assert.Equal("[Z]\r\n\r\n[P]\r\nK=v\r\n", Checks.IniSet("[Z]", "P", "K", "v"));
    }

    [Fact]
    public void SteamPathAccountAndLibraries()
    {
        Pc.Clear();
        Pc.Reg(@"Software\Valve\Steam", "SteamPath", Pc.Path("Steam").Replace('\\', '/'));
        // The SteamPath registry value alone is not enough; steam.exe must exist in that folder.
        Assert.Null(Sys.SteamPath());
        Pc.Write("", "Steam", "steam.exe");
        var steam = Sys.SteamPath();
        Assert.True(File.Exists(Path.Combine(steam, "steam.exe")));

        string name;
        // Without loginusers.vdf there is no account.
        Assert.Null(Sys.SteamId64(steam, out name));
        Pc.Write("\"users\" {\n \"76561197960265729\" { \"PersonaName\" \"One\" \"MostRecent\" \"1\" }\n \"76561197960265730\" { \"PersonaName\" \"Two\" \"mostrecent\" \"1\" }\n}", "Steam", "config", "loginusers.vdf");
        // When both users are marked MostRecent (the key matched ignoring case), the later one
        // wins.
        Assert.Equal("76561197960265730", Sys.SteamId64(steam, out name));
        Assert.Equal("Two", name);
        // An ActiveUser in the registry takes precedence and is turned into an id. 1 gives ...729
        // and 7 gives ...735, a fixed base plus the number. An account missing from loginusers.vdf
        // gets a null name.
        Pc.Reg(@"Software\Valve\Steam\ActiveProcess", "ActiveUser", 1);
        Assert.Equal("76561197960265729", Sys.SteamId64(steam, out name));
        Assert.Equal("One", name);
        Pc.Reg(@"Software\Valve\Steam\ActiveProcess", "ActiveUser", 7);
        Assert.Equal("76561197960265735", Sys.SteamId64(steam, out name));
        Assert.Null(name);

        Pc.Write("\"libraryfolders\" { \"0\" { \"path\" \"" + steam.ToUpperInvariant().Replace("\\", "\\\\") + "\" } \"1\" { \"path\" \"D:\\\\SteamLibrary\" } }", "Steam", "steamapps", "libraryfolders.vdf");
        // The first library is the Steam path written in upper case with doubled backslashes, yet
        // it comes back as the Steam path itself. The second path is unescaped.
        Assert.Equal(new[] { steam, "D:\\SteamLibrary" }, Sys.SteamLibraries(steam));
    }

    [Fact]
    public void FindAcTakesTheCachedPathThenTheSteamLibraries()
    {
        Pc.Clear();
        Pc.Write("", "Steam", "steam.exe");
        var lib = Path.GetDirectoryName(Pc.Write("", "Lib", "steamapps", "common", "assettocorsa", "acs.exe"));
        Pc.Write("\"path\" \"" + Pc.Path("Lib") + "\"", "Steam", "steamapps", "libraryfolders.vdf");
        // With nothing cached, FindAc finds acs.exe through the library list.
        Assert.Equal(lib, Sys.FindAc(Pc.Path("Steam")));
        var mine = Path.GetDirectoryName(Pc.Write("", "Mine", "acs.exe"));
        // A cached ac_path is preferred while acs.exe still exists there. Once the exe is deleted,
        // the library copy is used again.
        State.Set("ac_path", mine);
        Assert.Equal(mine, Sys.FindAc(Pc.Path("Steam")));
        File.Delete(Path.Combine(mine, "acs.exe"));
        Assert.Equal(lib, Sys.FindAc(Pc.Path("Steam")));
        Assert.Null(Sys.FindAc(null));
    }

    [Fact]
    public void FindCmReadsQuotedAndUnquotedHandlers()
    {
        Pc.Clear();
        var exe = Pc.Write("", "C M", "Content Manager.exe");
        bool proto;
        // The handler command may or may not quote the exe, and may start with spaces. Either way
        // the exe path before %1 is taken, even with a space in the unquoted path.
        foreach (var cmd in new[] { "\"" + exe + "\" \"%1\"", "  " + exe + " %1" })
        {
            Pc.Reg(@"Software\Classes\acmanager\shell\open\command", "", cmd);
            Assert.Equal(exe, Sys.FindCm(out proto));
            Assert.True(proto);
            // A found path is stored as cm_path.
            Assert.Equal(exe, State.Get("cm_path"));
        }
        State.Set("cm_path", "");
        // An empty quoted path with no cm_path gives null and sets proto false.
        Pc.Reg(@"Software\Classes\acmanager\shell\open\command", "", "\"\" %1");
        Assert.Null(Sys.FindCm(out proto));
        Assert.False(proto);
    }

    [Fact]
    public void StateKeysDuplicatesAndFailedWrites()
    {
        var file = Pc.Path(".config", "WELSAVEX", "setup-check.ini");
        // State keeps its parsed file in a private static data field. Setting it to null makes the
        // next call read the file again.
        var data = typeof(State).GetField("data", BindingFlags.NonPublic | BindingFlags.Static);
        // The file has duplicates that differ in case, a line with no key and a line with no =.
        // The later KEY wins with its value trimmed to 2, and OFF reads as false.
        Pc.Write("Key=1\r\n=x\r\nnoeq\r\nKEY= 2 \r\nflag=OFF\r\n", ".config", "WELSAVEX", "setup-check.ini");
        data.SetValue(null, null);
        Assert.Equal("2", State.Get("key"));
        Assert.False(State.Flag("flag", true));
        Assert.True(State.Flag("missing", true));
        State.SetFlag("Flag", true);
        // SetFlag saves true as 1 under the key flag.
        Assert.Contains("flag=1\r\n", File.ReadAllText(file));

        File.Delete(file);
        // A directory in the file's place makes the write fail, yet Get still returns the value.
        Directory.CreateDirectory(file);
        State.Set("kept", "yes");
        Assert.Equal("yes", State.Get("KEPT"));
        Directory.Delete(file);
        // Clearing data again keeps this test's values out of later tests.
        data.SetValue(null, null);
    }
}
