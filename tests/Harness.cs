using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MelnoLor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One UI thread for every window the tests open. It also answers each modal box the code shows:
// the box's text goes into Boxes, and it closes with Answer (a folder dialog picks Folder).
static class Ui
{
    static Control host;
    public static readonly ConcurrentQueue<string> Boxes = new ConcurrentQueue<string>();
    public static DialogResult Answer = DialogResult.OK;
    public static string Folder;
    public static readonly string Home = Environment.GetEnvironmentVariable("HOME");

    static Ui()
    {
        if (!Home.StartsWith(Path.GetTempPath())) throw new Exception("Run the tests with HOME in a temporary folder.");
        var ready = new ManualResetEvent(false);
        Control c = null;   // the thread must not touch Ui's statics before this constructor ends
        var t = new Thread(() =>
        {
            c = new Control(); c.CreateControl();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate { AnswerBoxes(); };
            timer.Start();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.WaitOne();
        host = c;
    }

    static void AnswerBoxes()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            var t = f.GetType();
            if (t.Name == "MessageBoxForm")
                Boxes.Enqueue((string)t.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
            else if (t.Name == "DialogForm")
            {
                var dlg = t.GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f) as FolderBrowserDialog;
                if (dlg == null) continue;
                Boxes.Enqueue(dlg.Description);
                dlg.SelectedPath = Folder;
            }
            else continue;
            f.DialogResult = Answer;
        }
    }

    public static T Run<T>(Func<T> f) { return (T)host.Invoke(f); }
    public static void Run(Action a) { host.Invoke(a); }

    public static void Wait(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!done()) { if (DateTime.Now > until) throw new TimeoutException(); Thread.Sleep(100); }
    }

    public static List<string> TakeBoxes() { var l = new List<string>(); string s; while (Boxes.TryDequeue(out s)) l.Add(s); return l; }

    /// <summary>Waits for the next box and gives its text.</summary>
    public static string NextBox(int seconds = 20)
    {
        string s = null;
        Wait(() => Boxes.TryDequeue(out s), seconds);
        return s;
    }

    public static IEnumerable<T> All<T>(Control c) where T : Control
    {
        foreach (Control x in c.Controls)
        {
            if (x is T) yield return (T)x;
            foreach (var y in All<T>(x)) yield return y;
        }
    }

    public static FlatButton Button(Control c, string text) { return Run(() => All<FlatButton>(c).First(b => b.Text == text)); }
    public static void Click(Control c, string text) { var b = Button(c, text); Run(() => b.PerformClick()); }
}

// The club site on this machine: every request to https://www.drivers-club.example goes to an
// HttpListener that answers from Routes (path without query => body) and records the paths asked.
static class Site
{
    public static readonly ConcurrentDictionary<string, string> Routes = new ConcurrentDictionary<string, string>();
    public static readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
    public static readonly ConcurrentQueue<string> Asked = new ConcurrentQueue<string>();
    public static readonly string Root;

    class Redirect : IWebRequestCreate
    {
        public WebRequest Create(Uri uri) { return WebRequest.Create(Root + uri.PathAndQuery.TrimStart('/')); }
    }

    static Site()
    {
        var port = new Random().Next(20000, 40000);
        Root = "http://127.0.0.1:" + port + "/";
        var l = new HttpListener();
        l.Prefixes.Add(Root);
        l.Start();
        new Thread(() =>
        {
            while (true)
            {
                var ctx = l.GetContext();
                var path = ctx.Request.Url.AbsolutePath;
                Asked.Enqueue(ctx.Request.Url.PathAndQuery);
                string body; byte[] file;
                byte[] data = Files.TryGetValue(path, out file) ? file
                    : Routes.TryGetValue(path, out body) ? Encoding.UTF8.GetBytes(body) : null;
                ctx.Response.StatusCode = data == null ? 404 : 200;
                if (data != null) ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
        }) { IsBackground = true }.Start();
        WebRequest.RegisterPrefix("https://www.drivers-club.example", new Redirect());
    }

    /// <summary>Forgets the routes and what was asked; the config answers with json.</summary>
    public static void Reset(string config = null)
    {
        Routes.Clear(); Files.Clear();
        string s; while (Asked.TryDequeue(out s)) { }
        if (config != null) Routes["/setup/checker.json"] = config;
    }

    public static int Count(string path) { return Asked.Count(a => a.StartsWith(path)); }
}

// The player's PC under HOME: files, registry values and running processes.
static class Pc
{
    static readonly List<Process> procs = new List<Process>();

    public static string Path(params string[] parts) { return System.IO.Path.Combine(new[] { Ui.Home }.Concat(parts).ToArray()); }

    public static string Write(string text, params string[] parts)
    {
        var p = Path(parts);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
        File.WriteAllText(p, text);
        return p;
    }

    /// <summary>Empties HOME (but the state file and registry are only forgotten where the test says so).</summary>
    public static void Clear()
    {
        Stop();
        foreach (var d in Directory.GetDirectories(Ui.Home).Where(d => !d.EndsWith(".mono"))) Directory.Delete(d, true);
        foreach (var f in Directory.GetFiles(Ui.Home)) File.Delete(f);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software", false);
        State.Set("ac_path", ""); State.Set("cm_path", ""); State.Set("discord_joined", "");
        Checks.F = new Found();
    }

    public static void Reg(string key, string name, object value)
    {
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, value);
    }

    /// <summary>Starts a process with that name (a copy of sleep), optionally from a folder of its own.</summary>
    public static Process Start(string name, string dir = null)
    {
        dir = dir ?? Path("proc");
        Directory.CreateDirectory(dir);
        var exe = System.IO.Path.Combine(dir, name);
        if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
        var p = Process.Start(new ProcessStartInfo(exe, "600") { UseShellExecute = false });
        procs.Add(p);
        Thread.Sleep(200);
        return p;
    }

    public static void Stop()
    {
        foreach (var p in procs) try { p.Kill(); p.WaitForExit(); } catch { }
        procs.Clear();
    }

    /// <summary>Builds a managed "Content Manager" at path: version 1.2.3.4, it writes its arguments to HOME/cm-args.</summary>
    public static string Cm(params string[] parts)
    {
        var exe = Write("", parts);
        var r = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = exe, GenerateExecutable = true },
            "[assembly: System.Reflection.AssemblyFileVersion(\"1.2.3.4\")] class P { static void Main(string[] a) { " +
            "System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(\"HOME\") + \"/cm-args\", string.Join(\" \", a)); } }");
        if (r.Errors.HasErrors) throw new Exception(r.Errors[0].ErrorText);
        return exe;
    }

    /// <summary>Runs every check in order, as MainForm does.</summary>
    public static Dictionary<string, CheckResult> Check(Config cfg = null)
    {
        return Checks.All(cfg ?? new Config()).ToDictionary(d => d.Key, d => d.Run());
    }
}
