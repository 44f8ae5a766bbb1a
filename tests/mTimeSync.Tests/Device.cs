using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace mTimeSync.Tests
{
    // A new stand-in device (registry and device.log) for each test, with the installer's data
    public sealed class Device
    {
        public const string AppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";
        public const string TrialKey = "\\CLSID\\{A8B219A0-8C93-4a42-9F59-841C8A687EAE}\\InprocServer32";
        public static readonly string Top = FindTop();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
        public readonly EvveRix.Registry.Registry Registry = new EvveRix.Registry.Registry();

        public Device(bool install = true)
        {
            Environment.SetEnvironmentVariable("COREDLL_DIR", Dir);
            if (install)
            {
                foreach (string line in File.ReadAllLines(Path.Combine(Top, "src", "mTimeSync.reg")))
                {
                    if (line.StartsWith("[HKEY_LOCAL_MACHINE\\"))
                        Registry.CloseKey(Registry.CreateKey("HKLM", line.Substring(19, line.Length - 20)));
                }
            }
        }

        static string FindTop()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "mTimeSync.reg"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public void Set(string name, string value, string key = AppKey, string root = "HKLM")
        {
            uint k = Registry.CreateKey(root, key);
            Registry.WriteString(k, name, "REG_SZ", value);
            Registry.CloseKey(k);
        }

        public void Set(string name, int value)
        {
            uint k = Registry.OpenKey("HKLM", AppKey);
            Registry.WriteString(k, name, "REG_DWORD", Convert.ToString(Convert.ToChar(value)));
            Registry.CloseKey(k);
        }

        public string Text(string name, string key = AppKey, string root = "HKLM")
        {
            uint k = Registry.OpenKey(root, key);
            string value = Registry.ReadString(k, name);
            Registry.CloseKey(k);
            return value;
        }

        public int Number(string name)
        {
            uint k = Registry.OpenKey("HKLM", AppKey);
            int value = Registry.ReadDWord(k, name);
            Registry.CloseKey(k);
            return value;
        }

        // Replaces the default servers: each entry is a port on 127.0.0.1
        public void Servers(params int[] ports)
        {
            Set("FirstRun", 1);
            Set("TimeServers", ports.Length);
            for (int i = 1; i <= ports.Length; i++)
            {
                Set("TimeServer" + i, "127.0.0.1");
                Set("TimeServerString" + i, ".......yy-MM-dd HH:mm:ss");
                Set("TimeServerPort" + i, ports[i - 1]);
            }
        }

        public string[] Ports()
        {
            return Enumerable.Range(1, Number("TimeServers")).Select(i => Number("TimeServerPort" + i).ToString()).ToArray();
        }

        public string Log
        {
            get { string path = Path.Combine(Dir, "device.log"); return File.Exists(path) ? File.ReadAllText(path) : ""; }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 15, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition at line " + line + " not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }
    }

    // A daytime server on 127.0.0.1 that answers each connection with one line, after a delay
    public sealed class Daytime : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly int Port;
        public int Connections;

        public Daytime(string line, int delay = 0)
        {
            listener.Start();
            Port = ((IPEndPoint) listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            Interlocked.Increment(ref Connections);
                            Thread.Sleep(delay);
                            byte[] bytes = Encoding.ASCII.GetBytes(line);
                            client.GetStream().Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        // NIST's line for a time (UTC)
        public static string Nist(DateTime utc)
        {
            int mjd = (int) (utc.Date - new DateTime(1858, 11, 17)).TotalDays;
            return "\n" + mjd + " " + utc.ToString("yy-MM-dd HH:mm:ss") + " 00 0 0  50.0 UTC(NIST) *\n";
        }

        // A port on 127.0.0.1 where nothing listens
        public static int Closed()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint) l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    // A program started the way its Main starts it, on a thread of its own, driven as a user would
    public sealed class App : IDisposable
    {
        public readonly Form Form;
        readonly Thread thread;
        // A window of the program's thread that outlives its forms, for a quit message to its loop
        readonly IntPtr loop;

        public App(Type program, params string[] args)
        {
            thread = new Thread(() => program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Form = Open(program);
            Device.WaitFor(() => Do(() => Form.ActiveForm != null));
            loop = Do(() => new Control().Handle);
        }

        public static Form Open(Type type)
        {
            Form form = null;
            Device.WaitFor(() => (form = Forms().FirstOrDefault(f => f.GetType() == type && f.IsHandleCreated)) != null);
            return form;
        }

        static Form[] Forms()
        {
            try { return Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return new Form[0]; }
        }

        public T Do<T>(Func<T> f)
        {
            return (T) Form.Invoke(f);
        }

        public void Do(Action a)
        {
            Form.Invoke(a);
        }

        int posted;

        // For a step that opens a message box: it returns at once
        public void Post(Action a)
        {
            Interlocked.Increment(ref posted);
            Form.BeginInvoke(new Action(() => { try { a(); } finally { Interlocked.Decrement(ref posted); } }));
        }

        public static T Get<T>(object o, string name)
        {
            return (T) o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
        }

        // A form's own event handler, as the form wires it
        public static EventHandler Handler(Form form, string name)
        {
            return (EventHandler) Delegate.CreateDelegate(typeof(EventHandler), form, name);
        }

        public T Get<T>(string name)
        {
            return Do(() => Get<T>(Form, name));
        }

        // Clicks a button or menu item of the main form or of another
        public void Click(string name, Form form = null)
        {
            Post(() =>
            {
                object control = Get<object>(form ?? Form, name);
                if (control is MenuItem) ((MenuItem) control).PerformClick(); else ((Button) control).PerformClick();
            });
        }

        // The user taps a check box
        public void Tap(string name)
        {
            Do(() =>
            {
                Control control = Get<Control>(Form, name);
                control.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
            });
        }

        // Follows whether a form, active now, is active: when it reads true again, the form's own Activated handler
        // (a screen's reload) has run
        public Func<bool> Active(Form form)
        {
            bool active = true;
            Do(() => { form.Activated += (s, e) => active = true; form.Deactivate += (s, e) => active = false; });
            return () => Do(() => active);
        }

        public void WaitIdle()
        {
            Device.WaitFor(() => !Get<bool>("boThreadRunning"), 30);
        }

        // Answers the open message box with the given button and returns its text
        public string Answer(string button)
        {
            Form box = null;
            Device.WaitFor(() => (box = Forms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null);
            string text = Do(() => (string) box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
            Post(() => box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick());
            // until the step that opened it has ended, or has opened another
            Device.WaitFor(() => posted == 0 || Forms().Any(f => f != box && f.GetType() == box.GetType() && f.Visible));
            return text;
        }

        public bool Running
        {
            get { return thread.IsAlive; }
        }

        // Posts the quit message (WM_QUIT) that ends a message loop, as Mono posts it
        static void Quit(IntPtr window)
        {
            MethodInfo post = typeof(Application).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethods(BindingFlags.Static | BindingFlags.NonPublic).First(m => m.Name == "PostMessage" && m.GetParameters().Length == 4);
            post.Invoke(null, new object[] { window, Enum.ToObject(post.GetParameters()[1].ParameterType, 0x12), IntPtr.Zero, IntPtr.Zero });
        }

        // Ends the program before the next test starts one
        public void Dispose()
        {
            if (thread.IsAlive)
            {
                try { Form.BeginInvoke(new Action(Application.ExitThread)); } catch (InvalidOperationException) { }
            }
            // The program's timer pumps messages (DoEvents) and can take the quit message that ExitThread posts;
            // then the forms are gone, and another goes to a window that is still there
            for (int i = 0; !thread.Join(2000) && i < 5; i++)
                Quit(loop);
            if (thread.IsAlive)
                throw new TimeoutException("the program did not end");
        }
    }
}
