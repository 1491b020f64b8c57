/*
 * Drives the real VirgaWindow through its controls, reading its private fields by reflection.
 * Driver installs a WinForms synchronization context before creating the window. A 100 ms timer
 * closes every message box and keeps its text in Warnings. Tests wait with Until, which pumps the
 * message loop, and then assert on fields such as busy, state, tunnel and the text boxes. Each
 * Driver deletes the saved choice on Dispose; only StartRenewsTheSavedChoice keeps one on purpose,
 * by passing saved as true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests and the Connect test share the device carol and one tunnel device.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirgaPreview
{
    // The window as the start creates it, driven through its own buttons and menu. Needs a display
    // (Xvfb), and for Connect the stand-ins of stubs/run in a network namespace, as the README says.
    public class WindowTests
    {
        sealed class Driver : IDisposable
        {
            internal readonly VirgaWindow Window;
            internal readonly List<string> Warnings = new List<string>();
            /// <summary>
            /// A WinForms timer ticks only while this thread pumps messages. That happens in Until
            /// and also inside a modal message box's own loop, so a box raised during PerformClick
            /// is closed and the click can return.
            /// </summary>
            readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
            internal Driver(bool saved = false)
            {
                // Without a saved choice the window does not connect at start; none is left behind.
                if (!saved) File.Delete(Path.Combine(Engine.Data, "last-device.json"));
                // Without this, xUnit's thread has no WinForms context, and work that the window
                // posts back through SynchronizationContext.Current would not reach the queue that
                // Until pumps.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Closes each message box and keeps its text (Mono's MessageBoxForm holds it).
                closer.Tick += (a, b) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToList()) {
                    Warnings.Add(Get<string>(box, "msgbox_text")); box.Close(); } };
                closer.Start();
                Window = new VirgaWindow(); Window.Show();
                // Waits until the window's start-up work is done, so the test does not act while
                // busy is set.
                Until(() => !Get<bool>("busy"));
            }
            internal T Get<T>(string name) { return Get<T>(Window, name); }
            /// <summary>
            /// Reads only instance fields that are not public and are declared on the owner's
            /// runtime type. A wrong name gives a null FieldInfo, and so a NullReferenceException.
            /// </summary>
            internal static T Get<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner); }
            internal ToolStripMenuItem Menu(string key) { return Get<Dictionary<string, ToolStripMenuItem>>("menuCopy")[key]; }
            internal void Until(Func<bool> done)
            {
                // Pumps messages in 20 ms steps for up to 20 seconds. The final Assert fails the
                // test when the condition still does not hold.
                for (var watch = Stopwatch.StartNew(); !done() && watch.Elapsed.TotalSeconds < 20;) { Application.DoEvents(); Thread.Sleep(20); }
                Assert.True(done());
            }
            internal void Connect()
            {
                // The fixed test account pilot/carol/carol-pass is also joined directly by
                // StartRenewsTheSavedChoice.
                Get<TextBox>("networkInput").Text = "pilot"; Get<TextBox>("loginInput").Text = "carol"; Get<TextBox>("passwordInput").Text = "carol-pass";
                Get<Button>("connect").PerformClick();
                Until(() => !Get<bool>("busy"));
            }
            public void Dispose()
            {
                // Quits through the menu, because closing the window only hides it. This is
                // skipped when the test has already quit.
                if (!Window.IsDisposed) Menu("quit").PerformClick();
                closer.Dispose();
                File.Delete(Path.Combine(Engine.Data, "last-device.json"));
            }
        }

        [Fact]
        public void WindowHasATrayThatShowsAndQuits()
        {
            using (var driver = new Driver()) {
                var tray = driver.Get<NotifyIcon>("tray");
                Assert.True(tray.Visible); Assert.NotNull(tray.Icon);
                // Closing only hides to the tray; Show brings it back; Quit ends it and the tray.
                driver.Window.Close();
                Assert.False(driver.Window.Visible); Assert.False(driver.Window.IsDisposed);
                driver.Menu("show").PerformClick();
                Assert.True(driver.Window.Visible);
                driver.Menu("quit").PerformClick();
                Assert.True(driver.Window.IsDisposed); Assert.False(tray.Visible);
            }
        }

        [Fact]
        public void LanguageButtonsRelabelTheWindowAndTray()
        {
            using (var driver = new Driver()) {
                driver.Get<Button>("en").PerformClick();
                Assert.Equal("Connect", driver.Get<Button>("connect").Text);
                Assert.Equal("Quit", driver.Menu("quit").Text);
                driver.Get<Button>("ru").PerformClick();
                Assert.Equal("Подключиться", driver.Get<Button>("connect").Text);
                Assert.Equal("Выйти", driver.Menu("quit").Text);
            }
        }

        [Fact]
        public void PasteDetailsFillsTheFieldsOrWarns()
        {
            using (var driver = new Driver()) {
                // copy maps each control to its word key, so the paste button is found by the key
                // "paste" and not by its label.
                var paste = driver.Get<Dictionary<Control, string>>("copy").Single(item => item.Value == "paste").Key;
                // Three lines, CRLF-separated and with a trailing line break, fill network, login
                // and password in that order.
                Clipboard.SetText("pilot\r\ncarol\r\nsecret\r\n");
                ((Button)paste).PerformClick();
                Assert.Equal(new[] { "pilot", "carol", "secret" }, new[] { "networkInput", "loginInput", "passwordInput" }.Select(name => driver.Get<TextBox>(name).Text));
                Clipboard.SetText("just one line");
                ((Button)paste).PerformClick();
                // A single line is too few, so a credentials warning appears and the fields keep
                // their earlier values.
                driver.Until(() => driver.Warnings.Count == 1);
                Assert.Equal(Words.Get("credentials", false), driver.Warnings[0]);
                Assert.Equal("carol", driver.Get<TextBox>("loginInput").Text);
            }
        }

        [Fact]
        public void ConnectReachesTheLighthouseAndDisconnectStops()
        {
            using (var driver = new Driver()) {
                driver.Connect();
                Assert.Empty(driver.Warnings);
                var tunnel = driver.Get<Process>("tunnel");
                driver.Until(() => driver.Get<string>("state") == "connected");
                // The password box is empty once the connection is made.
                Assert.Equal("", driver.Get<TextBox>("passwordInput").Text);
                Assert.Contains("10.203.41.13", driver.Get<Label>("detail").Text);
                driver.Get<Button>("stop").PerformClick();
                // Stop is checked without Until, so the tunnel field is cleared and the state set
                // before PerformClick returns.
                Assert.Null(driver.Get<Process>("tunnel"));
                Assert.Equal("stopped", driver.Get<string>("state"));
            }
        }

        [Fact]
        public void StartRenewsTheSavedChoice()
        {
            // An earlier join by this device, and its saved choice.
            using (var engine = new Engine()) {
                engine.InstallRelease(NebulaRelease.Latest());
                JoinClient.Obtain(engine, "pilot", "carol", "carol-pass");
            }
            JoinClient.SaveSelection("pilot", "carol");
            using (var driver = new Driver(true)) {
                // Both conditions are needed: the tunnel process exists and the renewal work has
                // finished.
                driver.Until(() => driver.Get<Process>("tunnel") != null && !driver.Get<bool>("busy"));
                Assert.Equal("carol", driver.Get<TextBox>("loginInput").Text);
                Assert.Empty(driver.Warnings);
            }
        }

        [Fact]
        public void PeerToolsReachASecondComputer()
        {
            // ../shared/peer joins dave from a second device, with nebula answering ping.
            var peer = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../shared/peer"));
            using (var second = Process.Start(new ProcessStartInfo(peer, "pilot dave dave-pass") { UseShellExecute = false }))
            using (var driver = new Driver()) {
                try {
                    driver.Get<Button>("en").PerformClick();
                    driver.Connect();
                    var address = driver.Get<TextBox>("peer");
                    address.Text = "10.203.41.14";
                    driver.Get<Button>("check").PerformClick();
                    // The trailing space keeps this from matching a longer address such as
                    // 10.203.41.140. The check's result line is then expected to say "responded".
                    driver.Until(() => driver.Get<TextBox>("log").Text.Contains("10.203.41.14 "));
                    Assert.Contains("10.203.41.14 responded", driver.Get<TextBox>("log").Text);
                    driver.Get<Button>("copyIp").PerformClick();
                    // Copying a valid peer puts exactly its address on the clipboard.
                    Assert.Equal("10.203.41.14", Clipboard.GetText());
                    driver.Get<Button>("shares").PerformClick();
                    Assert.Empty(driver.Warnings);
                    // Itself, the lighthouse, another subnet, a broadcast host and no address.
                    foreach (var text in new[] { "10.203.41.13", "10.203.41.1", "10.203.42.14", "10.203.41.255", "dave" }) {
                        address.Text = text;
                        driver.Get<Button>("copyIp").PerformClick();
                    }
                    // Each of the five refused addresses raises one warning, and all of them carry
                    // the same invalidPeer text.
                    driver.Until(() => driver.Warnings.Count == 5);
                    Assert.All(driver.Warnings, warning => Assert.Equal(Words.Get("invalidPeer", true), warning));
                }
                finally { second.Kill(); }
            }
        }
    }
}
