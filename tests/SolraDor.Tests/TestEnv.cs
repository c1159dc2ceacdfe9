/*
 * Shared plumbing for the tests: one STA thread with a WinForms message loop on which MainForm is
 * created and driven as Program creates it, reflection helpers to click the form's controls and
 * read its fields, message-box answering, the backend replacement's data folder (STUB_DATA_DIR)
 * and small loopback servers for the proxy tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using SolraDor;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SolraDor.Tests.ExitLast", "SolraDor.Tests")]

namespace SolraDor.Tests
{
    public static class Ui
    {
        private static Control marshal;
        private static Thread thread;
        public static readonly string WorkDir = Environment.GetEnvironmentVariable("SOLRADOR_TEST_WORKDIR");

        private static void Ensure()
        {
            if (thread != null && thread.IsAlive) return;
            // The program's hosts fix uses drivers\etc\hosts under the working directory here, a
            // folder that test.sh lays out like the start command's run folder.
            File.WriteAllText(HostsPath, "127.0.0.1 localhost\n");
            Environment.CurrentDirectory = WorkDir;
            var ready = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
        }

        public static string HostsPath { get { return Path.Combine(WorkDir, "drivers", "etc", "hosts"); } }

        public static T Run<T>(Func<T> f)
        {
            Ensure();
            return (T)marshal.Invoke(f);
        }

        public static void Run(Action a)
        {
            Ensure();
            marshal.Invoke(a);
        }

        public static MainForm NewForm()
        {
            return Run(() => { var f = new MainForm(); f.Show(); return f; });
        }

        public static void Close(MainForm f)
        {
            Run(() => { f.Close(); f.Dispose(); });
        }

        public static T Field<T>(object o, string name)
        {
            return Run(() => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o));
        }

        public static void Click(Control c)
        {
            Run(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty }));
        }

        public static void Click(object form, string controlField)
        {
            Click(Field<Control>(form, controlField));
        }

        public static void MenuClick(object form, string menuField)
        {
            ToolStripMenuItem item = Field<ToolStripMenuItem>(form, menuField);
            Run(() => item.PerformClick());
        }

        public static void WaitFor(Func<bool> condition, int timeoutMs = 60000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + timeoutMs + " ms");
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits for a message box, answers it and returns its text.</summary>
        public static string AnswerMessageBox(DialogResult answer, int timeoutMs = 30000)
        {
            Form box = null;
            WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null, timeoutMs);
            return Run(() =>
            {
                string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.DialogResult = answer;
                box.Close();
                return text;
            });
        }

        /// <summary>Runs the work on the UI thread without waiting (a click that opens a modal box).</summary>
        public static void Post(Action a)
        {
            Ensure();
            marshal.BeginInvoke(a);
        }
    }

    public static class Prefs
    {
        public const string Key = @"SOFTWARE\SolraDor";

        public static object Get(string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) return k == null ? null : k.GetValue(name);
        }

        public static void Set(string name, object value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
            {
                if (value == null) k.DeleteValue(name, false); else k.SetValue(name, value);
            }
        }
    }

    /// <summary>The backend replacement's data folder, which it reads on every request.</summary>
    public static class Backend
    {
        public static readonly string DataDir = Environment.GetEnvironmentVariable("STUB_DATA_DIR");
        private static string ManifestPath { get { return Path.Combine(DataDir, "manifest.json"); } }

        public static string Log(string name)
        {
            string p = Path.Combine(DataDir, name);
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        /// <summary>Serves a changed manifest until the returned handle is disposed.</summary>
        public static IDisposable Manifest(Action<Dictionary<string, object>> change)
        {
            string original = File.ReadAllText(ManifestPath);
            var js = new JavaScriptSerializer();
            var m = js.Deserialize<Dictionary<string, object>>(original);
            if (change == null) File.Delete(ManifestPath);
            else { change(m); File.WriteAllText(ManifestPath, js.Serialize(m)); }
            return new Restore(() => File.WriteAllText(ManifestPath, original));
        }

        public static string UpdateFile { get { return Path.Combine(DataDir, "update", "SolraDor.exe"); } }

        private sealed class Restore : IDisposable
        {
            private readonly Action action;
            public Restore(Action a) { action = a; }
            public void Dispose() { action(); }
        }
    }

    /// <summary>A loopback server answering each connection with a fixed reply to its first read.</summary>
    public sealed class ReplyServer : IDisposable
    {
        private readonly TcpListener listener;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public ReplyServer(int port, Func<string, string> reply)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        new Thread(() =>
                        {
                            using (c)
                            {
                                byte[] buf = new byte[8192];
                                int n = c.GetStream().Read(buf, 0, buf.Length);
                                byte[] r = Encoding.ASCII.GetBytes(reply(Encoding.ASCII.GetString(buf, 0, n)));
                                c.GetStream().Write(r, 0, r.Length);
                            }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Stop(); }
    }

    /// <summary>
    /// Runs the tray Exit test last: Application.Exit ends the shared message loop for good.
    /// </summary>
    public class ExitLast : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => c.DisplayName.EndsWith(".ConnectionTests"));
        }

        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name.Contains("Exit"));
        }
    }
}
