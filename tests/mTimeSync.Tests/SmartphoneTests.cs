/*
 * Runs the shared program checks against the Smartphone build and adds checks for its own screens:
 * soft keys, the servers list, the server editor, options, closing and lockdown values. Each test
 * seeds registry values and daytime servers on the device, starts the program, drives its forms
 * through clicks, posted handlers and message-box answers, then asserts on the device's stored
 * values and log. Child forms are reached by type through App.Open after the click that opens
 * them. Tests that start a sync wait for the program to go idle before they dispose it, so no sync
 * is left running.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace mTimeSync.Tests
{
    // The Smartphone program, started as its Main starts it, on a new device each time
    public class SmartphoneTests : ProgramTests
    {
        protected override Type Program
        {
            get { return typeof(mTimeSync_SP.frmMain); }
        }

        [Fact]
        public void FirstStartWritesDefaultsAndShowsSoftKeys()
        {
            // No values are seeded here, so everything read back below was written by the program
            // on its first start.
            using (App app = Start())
            {
                Assert.Equal(4, device.Number("TimeServers"));
                Assert.Equal("utcnist.colorado.edu", device.Text("TimeServer2"));
                Assert.Equal(13, device.Number("TimeServerPort1"));
                Assert.NotEqual("", device.Text("Default", Device.TrialKey, "HKCR"));
                Assert.Equal("Trial time remaining: 15 days", Text(app, "lblDays"));
                // The main form's menu has just two top items, the left and right soft keys.
                Assert.Equal(new[] { "Sync!", "Tools" }, app.Do(() => app.Form.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray()));
                // The status lines show whole in the device's font: one line fits in each label
                foreach (string name in new[] { "lblSync", "lblLastSync", "lblNextSync", "lblRegistered" })
                    Assert.True(app.Do(() => { Label label = App.Get<Label>(app.Form, name); return label.Font.Height <= label.Height && label.PreferredWidth <= label.Width; }), name);
            }
        }

        [Fact]
        public void AboutShowsVersionAndCloses()
        {
            Quiet();
            using (App app = Start())
            {
                app.Click("mnuHelpAbout");
                Form about = App.Open(typeof(mTimeSync_SP.frmAbout));
                Assert.Equal("Version 2.0.0.0", Text(app, "lblVersion", about));
                app.Do(() => App.Get<MenuItem>(about, "btnOK").PerformClick());
                Assert.True(about.IsDisposed);
            }
        }

        [Fact]
        public void SyncSoftKeyTurnsToStopAndSyncs()
        {
            // The slow server keeps the sync running long enough for the soft key to be seen
            // reading Stop.
            using (Daytime slow = new Daytime(Daytime.Nist(ServerTime), 1500))
            {
                device.Servers(slow.Port);
                device.Set("NoAutoSync", 1);
                using (App app = Start())
                {
                    app.Click("mnuToolsSync");
                    Device.WaitFor(() => slow.Connections == 1);
                    Assert.Equal("Stop", app.Do(() => app.Get<MenuItem>("mnuToolsSync").Text));
                    app.WaitIdle();
                    Assert.Equal("Sync!", app.Do(() => app.Get<MenuItem>("mnuToolsSync").Text));
                    Assert.Contains(ServerSet, device.Log);
                    Assert.Equal("Synchronized", Text(app, "lblSync"));
                    // No SyncEvery value is seeded, so the next sync falls 60 minutes after this
                    // one, the default that the options screen shows.
                    DateTime next = DateTime.Now.AddMinutes(60);
                    Assert.Equal("Next Sync: " + next.ToShortDateString() + " " + next.ToShortTimeString(), Text(app, "lblNextSync"));
                    // The program also schedules itself to be started at that next sync time.
                    Assert.Contains("CeRunAppAtTime " + Beside("mTimeSync_SP.exe") + " " + next.ToString("yyyy-MM-dd HH:mm"), device.Log);
                    Assert.Contains("PlaySound " + Beside("sync_ok.wav") + " ", device.Log);
                    Assert.StartsWith("Last Sync: " + DateTime.Now.ToShortDateString(), Text(app, "lblLastSync"));
                    Assert.StartsWith(DateTime.Now.ToShortDateString(), device.Text("LastSync"));

                    // While a sync is running, the same soft key acts as Stop, so the second press
                    // cancels it and no second clock set is logged.
                    app.Click("btnSyncNow");
                    Device.WaitFor(() => slow.Connections == 2);
                    app.Click("mnuToolsSync");
                    app.WaitIdle();
                    Assert.Equal("Not Synchronized", Text(app, "lblSync"));
                    Assert.Equal(1, device.Log.Split('\n').Count(l => l.StartsWith("SetSystemTime")));
                    Assert.Contains("PlaySound " + Beside("sync_fail.wav") + " ", device.Log);
                }
            }
        }

        [Fact]
        public void FailedServerRetriesThenMovesToTheEnd()
        {
            // The bad server answers with text that holds no time, so every attempt against it
            // fails.
            using (Daytime bad = new Daytime("no time here"))
            using (Daytime good = Quiet())
            using (Daytime other = new Daytime(Daytime.Nist(ServerTime.AddHours(1))))
            {
                // This overrides the single server Quiet stored, putting the bad one first.
                device.Servers(bad.Port, good.Port, other.Port);
                device.Set("Retries", 1);
                using (App app = Start())
                {
                    app.Click("btnSyncNow");
                    app.WaitIdle();
                    // Retries set to 1 means one attempt plus one retry, so the bad server sees
                    // two connections before the next server is tried.
                    Assert.Equal(2, bad.Connections);
                    // The logged time is the good server's, so the other server, one hour ahead,
                    // was never used.
                    Assert.Contains(ServerSet, device.Log);
                    // The failed server is moved to the end of the stored list, and the other
                    // servers keep their order.
                    Assert.Equal(new[] { good.Port.ToString(), other.Port.ToString(), bad.Port.ToString() }, device.Ports());
                }
            }
        }

        [Fact]
        public void AutomaticSyncRunsWhenDueUnlessOff()
        {
            using (Quiet())
            {
                // The last sync was 20 minutes ago and SyncEvery is 15, so a sync is already 5
                // minutes overdue at start.
                device.Set("LastSync", DateTime.Now.AddMinutes(-20).ToShortDateString() + " " + DateTime.Now.AddMinutes(-20).ToShortTimeString());
                device.Set("SyncEvery", 15);
                using (App app = Start())
                {
                    // With NoAutoSync still 1 from Quiet, no sync may happen even though one is
                    // due.
                    Thread.Sleep(2500);
                    Assert.DoesNotContain(ServerSet, device.Log);
                }
                device.Set("NoAutoSync", 0);
                using (App app = Start())
                {
                    Device.WaitFor(() => device.Log.Contains(ServerSet));
                    app.WaitIdle();
                }
            }
        }

        [Fact]
        public void ServersScreenEditsTheList()
        {
            using (Daytime good = Quiet())
            using (App app = Start())
            {
                app.Click("mnuToolsServers");
                Form servers = App.Open(typeof(mTimeSync_SP.frmServers));
                ListView list = app.Do(() => App.Get<ListView>(servers, "myListView"));
                // The list starts with the one server Quiet stored.
                Device.WaitFor(() => app.Do(() => list.Items.Count) == 1);
                // Each time the screen is active again, it reloads the list and focuses the first entry
                Func<bool> active = app.Active(servers);

                app.Click("btnAdd", servers);
                Form form = App.Open(typeof(mTimeSync_SP.frmServer));
                // Opening the editor takes focus from the servers screen; each later wait on
                // active shows whether the editor is up or has closed.
                Device.WaitFor(() => !active());
                app.Do(() =>
                {
                    App.Get<TextBox>(form, "txtServer").Text = "localhost";
                    App.Get<TextBox>(form, "txtServerString").Text = ".......yy-MM-dd HH:mm:ss";
                    App.Get<TextBox>(form, "txtServerPort").Text = "1313";
                    App.Get<MenuItem>(form, "btnOK").PerformClick();
                });
                Assert.Equal(2, device.Number("TimeServers"));
                app.Do(() => servers.Activate());
                // Reactivating the screen reloads the list, which now holds the added entry as
                // well.
                Device.WaitFor(() => active() && app.Do(() => list.Items.Count) == 2);

                // Moving the new second entry up makes it the first stored server; moving it back
                // down from the top returns it to second.
                app.Do(() => list.Items[1].Focused = true);
                app.Click("btnUp", servers);
                Device.WaitFor(() => device.Text("TimeServer1") == "localhost");
                app.Do(() => list.Items[0].Focused = true);
                app.Click("btnDown", servers);
                Device.WaitFor(() => device.Text("TimeServer2") == "localhost");

                app.Do(() => list.Items[0].Focused = true);
                app.Click("btnTest", servers);
                // Test fetches from the focused first entry, the good server, and shows its raw
                // reply in a message box.
                Assert.Contains("27-01-02 03:04:05 00 0 0  50.0 UTC(NIST) *'", app.Answer("OK"));

                app.Do(() => list.Items[1].Focused = true);
                app.Click("btnEdit", servers);
                form = App.Open(typeof(mTimeSync_SP.frmServer));
                Device.WaitFor(() => !active());
                Assert.Equal("1313", Text(app, "txtServerPort", form));
                app.Do(() => App.Get<MenuItem>(form, "btnCancel").PerformClick());
                Device.WaitFor(active);

                app.Do(() => list.Items[1].Focused = true);
                // Activating a list item opens the same editor as Edit, here for the second entry.
                app.Post(() => App.Handler(servers, "myListView_ItemActivate")(list, EventArgs.Empty));
                form = App.Open(typeof(mTimeSync_SP.frmServer));
                Device.WaitFor(() => !active());
                Assert.Equal("localhost", Text(app, "txtServer", form));
                app.Do(() => App.Get<MenuItem>(form, "btnCancel").PerformClick());
                Device.WaitFor(active);

                app.Do(() => list.Items[1].Focused = true);
                app.Click("btnDelete", servers);
                Assert.Equal("Delete 'localhost'?", app.Answer("Yes"));
                Assert.Equal(1, device.Number("TimeServers"));
                Assert.Equal(1, app.Do(() => list.Items.Count));

                // With the list emptied, the item commands find nothing to act on
                app.Click("btnDelete", servers);
                // After the first delete only the good server remains, so this delete empties the
                // list.
                Assert.Equal("Delete '127.0.0.1'?", app.Answer("Yes"));
                Assert.Equal(0, device.Number("TimeServers"));
                // With no items, each command handler is called directly with a null sender and
                // must simply do nothing.
                foreach (string name in new[] { "btnDelete_Click", "btnEdit_Click", "btnTest_Click", "btnUp_Click", "btnDown_Click" })
                    app.Do(() => App.Handler(servers, name)(null, EventArgs.Empty));

                app.Click("mnuMoveDown", servers);
                // The menu entry flips the move-down setting, which the options screen showed as
                // on.
                Device.WaitFor(() => device.Number("DoNotMoveDown") == 1);
                app.Click("btnOK", servers);
                // OK hides the servers screen rather than disposing it.
                Device.WaitFor(() => !app.Do(() => servers.Visible));
            }
        }

        [Fact]
        public void ServerFormWarnsTestsAndCancels()
        {
            using (Daytime good = Quiet())
            using (App app = Start())
            {
                Form form = null;
                // Built directly with 1 so that the editor loads the first stored server, the one
                // Quiet seeded.
                app.Do(() => (form = new mTimeSync_SP.frmServer(1)).Show());
                Assert.Equal(good.Port.ToString(), Text(app, "txtServerPort", form));
                app.Do(() => App.Get<TextBox>(form, "txtServerString").Text = "");
                app.Click("btnOK", form);
                // An empty server string blocks OK with a warning.
                Assert.Equal("Enter server string...", app.Answer("OK"));
                app.Do(() => App.Get<TextBox>(form, "txtServerString").Text = ".......yy-MM-dd HH:mm:ss");
                app.Click("btnTest", form);
                Assert.Contains("27-01-02 03:04:05 00 0 0  50.0 UTC(NIST) *'", app.Answer("OK"));
                // A port that is not a number is rejected by both Test and OK.
                app.Do(() => App.Get<TextBox>(form, "txtServerPort").Text = "abc");
                app.Click("btnTest", form);
                Assert.Equal("Enter server port...", app.Answer("OK"));
                app.Click("btnOK", form);
                Assert.Equal("Enter server port...", app.Answer("OK"));
                app.Do(() => App.Get<TextBox>(form, "txtServer").Text = "elsewhere");
                // Cancel drops the edited host, so the stored first server is still the original
                // one.
                app.Click("btnCancel", form);
                Device.WaitFor(() => form.IsDisposed);
                Assert.Equal("127.0.0.1", device.Text("TimeServer1"));
            }
        }

        [Fact]
        public void OptionsLoadSaveAndScroll()
        {
            Directory.CreateDirectory("/Storage/Windows/StartUp");
            // An existing StartUp shortcut is written in the same count-then-command form that
            // Shortcut builds.
            File.WriteAllText("/Storage/Windows/StartUp/mTimeSync.lnk", "18#\"\\mTimeSync.exe\"");
            Quiet();
            device.Set("DisableAudio", 1);
            using (App app = Start())
            {
                app.Click("mnuToolsOptions");
                Form form = App.Open(typeof(mTimeSync_SP.frmOptions));
                string[] names = { "cmbStartSyncing", "cmbSyncEvery", "cmbRetries", "cmbDialIfNotConnected", "cmbWakeDevice", "cmbDisableAudio", "cmbAllowClose", "cmbMinimize", "cmbMoveDown" };
                // The loaded values follow the seeded ones: NoAutoSync 1 shows start syncing as No
                // and DisableAudio 1 shows Yes; the rest are defaults.
                Assert.Equal(new[] { "No", "60 mins", "0", "Yes", "Yes", "Yes", "No", "Yes", "Yes" }, names.Select(n => Text(app, n, form)).ToArray());
                // Opening options rewrites the StartUp shortcut to this program, with the m switch
                // because minimize is on.
                Assert.Equal(Shortcut("mTimeSync_SP.exe", " m"), File.ReadAllText("/Storage/Windows/StartUp/mTimeSync.lnk"));

                app.Do(() => App.Get<Control>(form, "cmbWakeDevice").Focus());
                // Focusing a lower combo scrolls the inner panel up, so that its Top goes
                // negative.
                Assert.Equal(-44, app.Do(() => App.Get<Panel>(form, "panel1").Top));

                string[] values = { "Yes", "90 mins", "3", "No", "No", "No", "Yes", "No", "No" };
                app.Do(() => { for (int i = 0; i < names.Length; i++) App.Get<ComboBox>(form, names[i]).Text = values[i]; });
                app.Click("btnCancel", form);
                // Cancel only hides the form and saves nothing, so NoAutoSync keeps its value and
                // the same form is filled again below.
                Device.WaitFor(() => !app.Do(() => form.Visible));
                Assert.Equal(1, device.Number("NoAutoSync"));

                app.Do(() => { for (int i = 0; i < names.Length; i++) App.Get<ComboBox>(form, names[i]).Text = values[i]; });
                app.Click("btnOK", form);
                Device.WaitFor(() => device.Number("NoAutoSync") == 0);
                // Several values are stored inverted from their combos: Dial No saves NoDial 1,
                // Wake No saves DoNotWake 1, Minimize No saves NoMinimize 1 and Move down No saves
                // DoNotMoveDown 1.
                Assert.Equal(new[] { 90, 3, 1, 1, 0, 1, 1, 1 }, new[] { "SyncEvery", "Retries", "NoDial", "DoNotWake", "DisableAudio", "AllowClose", "NoMinimize", "DoNotMoveDown" }.Select(device.Number).ToArray());
                // With minimize off, the shortcut is written without the m switch.
                Assert.Equal(Shortcut("mTimeSync_SP.exe", ""), File.ReadAllText("/Storage/Windows/StartUp/mTimeSync.lnk"));
            }
        }

        [Fact]
        public void CloseHidesUnlessAllowedAndExitEnds()
        {
            Quiet();
            using (App app = Start())
            {
                // Without AllowClose, closing the main form only hides it and the program keeps
                // running until Exit is chosen.
                app.Post(() => app.Form.Close());
                Device.WaitFor(() => !app.Do(() => app.Form.Visible));
                Assert.True(app.Running);
                app.Click("mnuToolsExit");
                Device.WaitFor(() => !app.Running);
            }
            // With AllowClose set, closing the form ends the program.
            device.Set("AllowClose", 1);
            using (App app = Start())
            {
                app.Post(() => app.Form.Close());
                Device.WaitFor(() => !app.Running);
            }
        }

        [Fact]
        public void LockdownValuesGreyOutTheirMenus()
        {
            using (Quiet())
            {
                foreach (string name in new[] { "DisableAbout", "DisableRegistration", "DisableExit", "DisableServers", "DisableOptions" })
                    device.Set(name, 1);
                using (App app = Start())
                {
                    // The lockdown values grey out only their menus; syncing still works.
                    app.Click("btnSyncNow");
                    app.WaitIdle();
                    Assert.Contains(ServerSet, device.Log);
                    foreach (string name in new[] { "mnuHelpAbout", "mnuToolsRegistration", "mnuToolsExit", "mnuToolsServers", "mnuToolsOptions" })
                        Assert.False(Enabled(app, name), name);
                }
            }
        }
    }
}
