/*
 * Holds the checks both programs must pass alike, written once against the abstract Program type
 * that each subclass supplies. Every test works through the Device field, so whatever is set on it
 * before Start is what the started program reads. Quiet seeds one good server and turns automatic
 * sync off, so a test syncs only when it asks to. The helpers read controls and menu items inside
 * app.Do, which keeps every form access on the program's UI thread.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace mTimeSync.Tests
{
    // What both programs do alike; each program's class runs these on its own Main
    public abstract class ProgramTests
    {
        protected static readonly DateTime ServerTime = new DateTime(2027, 1, 2, 3, 4, 5);
        /// <summary>
        /// The line the device logs when its clock is set to ServerTime, so finding it in
        /// device.Log shows that a sync reached the server and applied its time.
        /// </summary>
        protected const string ServerSet = "SetSystemTime 2027-01-02 03:04:05";
        protected readonly Device device = new Device();

        protected abstract Type Program { get; }

        protected App Start(params string[] args)
        {
            return new App(Program, args);
        }

        // A device with one good daytime server and no automatic sync
        protected Daytime Quiet()
        {
            Daytime server = new Daytime(Daytime.Nist(ServerTime));
            device.Servers(server.Port);
            device.Set("NoAutoSync", 1);
            return server;
        }

        // A file beside the program, as the program names it to the device
        protected static string Beside(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        // The StartUp shortcut to a program: its character count, then the command
        protected static string Shortcut(string exe, string switches)
        {
            // For switches " m" and a 20-character path, the command is 24 characters: two quotes,
            // the path, then the switches, so the result starts with "24#".
            string command = "\"" + Beside(exe) + "\"" + switches;
            return command.Length + "#" + command;
        }

        protected static string Text(App app, string name, Form form = null)
        {
            // When no form is given, the name is looked up on the main form.
            return app.Do(() => App.Get<Control>(form ?? app.Form, name).Text);
        }

        // A button, menu item or tab of the main form
        protected static bool Enabled(App app, string name)
        {
            return app.Do(() =>
            {
                object item = App.Get<object>(app.Form, name);
                // MenuItem is not a Control, so the two kinds are read through different casts;
                // any other kind of item fails the Control cast.
                return item is MenuItem ? ((MenuItem) item).Enabled : ((Control) item).Enabled;
            });
        }

        [Fact]
        public void SwitchMMinimizes()
        {
            Quiet();
            using (Start("m"))
                Assert.Contains("ShowWindow (nil) 6", device.Log);
        }

        [Fact]
        public void SwitchNSyncsAtStartAndXExitsAfter()
        {
            Quiet();
            using (App app = Start("n", "x"))
            {
                // With x the program ends itself after the start-up sync, so waiting for it to
                // stop also waits for the sync to finish.
                Device.WaitFor(() => !app.Running);
                Assert.Contains(ServerSet, device.Log);
                Assert.NotEqual("", device.Text("LastSync"));
            }
        }

        [Fact]
        public void ExpiredTrialAndWrongCodeDisableSync()
        {
            Quiet();
            EvveRix.Registration.Registration registration = new EvveRix.Registration.Registration();
            // The trial stamp is dated 16 days back, past the 15 days that a first start shows,
            // and the stored code is one that the check rejects.
            device.Set("Default", registration.Hash(DateTime.Today.AddDays(-16).ToShortDateString()), Device.TrialKey, "HKCR");
            device.Set("Registration", "0123456789ABCDEFGHIJ");
            using (App app = Start())
            {
                Assert.Equal("This software is Unregistered", Text(app, "lblRegistered"));
                Assert.Equal("Trial time remaining: 0 days", Text(app, "lblDays"));
                Assert.False(Enabled(app, "btnSyncNow"));
                Assert.False(Enabled(app, "mnuToolsSync"));
            }
        }

        [Fact]
        public void RegistrationScreenSavesOrCancels()
        {
            Quiet();
            // The screen type is found by name in the program's own namespace, because each
            // program has its own frmRegistration.
            Type screen = Program.Assembly.GetType(Program.Namespace + ".frmRegistration");
            using (App app = Start())
            {
                app.Click("mnuToolsRegistration");
                Form form = App.Open(screen);
                app.Do(() => App.Get<TextBox>(form, "txtCode").Text = "WRONG");
                app.Click("btnOK", form);
                // OK closes the screen and stores the code even when it is wrong; the main form
                // shows the result only after it is activated again.
                Device.WaitFor(() => form.IsDisposed);
                Assert.Equal("WRONG", device.Text("Registration"));
                app.Do(() => app.Form.Activate());
                Assert.Equal("This software is Unregistered", Text(app, "lblRegistered"));

                // Reopening the screen shows the stored code, and Cancel must leave that stored
                // value unchanged.
                app.Click("mnuToolsRegistration");
                form = App.Open(screen);
                Assert.Equal("WRONG", Text(app, "txtCode", form));
                app.Do(() => App.Get<TextBox>(form, "txtCode").Text = "OTHER");
                app.Click("btnCancel", form);
                Device.WaitFor(() => form.IsDisposed);
                Assert.Equal("WRONG", device.Text("Registration"));
            }
        }
    }
}
