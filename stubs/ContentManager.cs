// Stand-in for Content Manager, built by up.sh into "Content Manager.exe". When it starts it
// registers itself as the acmanager:// handler, as the real one does once opened, and appends the
// link it was started with to "Content Manager.log" beside it.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

[assembly: AssemblyFileVersion("0.8.2700.0")]

static class ContentManager
{
    static void Main(string[] args)
    {
        string exe = Assembly.GetExecutingAssembly().Location;
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\acmanager\shell\open\command"))
            k.SetValue("", "\"" + exe + "\" \"%1\"");
        string line = DateTime.Now.ToString("s") + " started" + (args.Length > 0 ? " with " + string.Join(" ", args) : "");
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "Content Manager.log"), line + Environment.NewLine);
        Console.WriteLine(line);
    }
}
