/*
 * Base for the form tests. Its constructor deletes settings.ini, clears LANMODULE_PRODUCT and
 * starts a timer that records and closes message boxes. Open and OpenAndRead build and show Form1,
 * and Dispose disposes every window. Reflection helpers reach the form's private controls, fields
 * and handlers. Sent copies the frames the module received, and Pump and WaitStatus keep the
 * message loop running while the module answers on its own thread. The settings file, the
 * environment variable and Application.OpenForms are shared by all tests, so parallel runs are
 * switched off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CommunicatorCS;
using UsbLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommunicatorCS.Tests
{
    /// <summary>
    /// Opens Form1 as Program does, over the stand-in module, and closes every window afterwards.
    /// </summary>
    public abstract class FormTest : IDisposable
    {
        protected static readonly string Dir = Application.StartupPath;
        protected static readonly string SettingsPath = Path.Combine(Dir, "settings.ini");
        protected Form1 form;
        /// <summary>
        /// Text of each message box the timer closed, in closing order; tests search it for
        /// expected or unexpected dialogs.
        /// </summary>
        protected readonly List<string> messages = new List<string>();
        /// <summary>
        /// A WinForms timer ticks on the UI thread through whatever message loop is running,
        /// including the loop of a modal box, so it can close boxes that would otherwise block the
        /// test.
        /// </summary>
        private readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };

        protected FormTest()
        {
            // Each test starts with no settings file; File.Delete does nothing when the file is
            // absent.
            File.Delete(SettingsPath);
            // With the variable cleared, the port reports its default product name unless a test
            // sets one before Open.
            Environment.SetEnvironmentVariable("LANMODULE_PRODUCT", null);
            // Message boxes are modal: record their text and close them.
            closer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f.GetType().Name.Contains("MessageBox"))
                    {
                        // Joins every non-public string instance field of the box with spaces, so
                        // tests match with Contains rather than equality.
                        messages.Add(string.Join(" ", f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f))));
                        f.Close();
                    }
                }
            };
            closer.Start();
        }

        protected Form1 Open(string settings = null)
        {
            // The file is written before Form1 is constructed so the form starts with these lines;
            // null leaves the file absent.
            if (settings != null) File.WriteAllText(SettingsPath, settings);
            form = new Form1();
            form.Show();
            return form;
        }

        /// <summary>
        /// The action lets a test preset what the module holds before waiting for the automatic
        /// read to reach "Reading complete".
        /// </summary>
        protected Form1 OpenAndRead(string settings = null, Action<LanModule> module = null)
        {
            Open(settings);
            if (module != null) module(Module);
            WaitStatus("Reading complete");
            return form;
        }

        public static T F<T>(object o, string name)
        {
            // Looks up the field on the runtime type, public or not; an unknown name makes
            // GetField return null and the call throw.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        public static void SetF(object o, string name, object value)
        {
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(o, value);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(o, args);
        }

        protected T C<T>(string name) { return F<T>(form, name); }
        protected ComboBox Cbx(string name) { return F<ComboBox>(form, name); }
        protected UsbHidPort Usb { get { return F<UsbHidPort>(form, "usb"); } }
        protected LanModule Module { get { return Usb.Module; } }
        protected string Status { get { return C<Label>("labelStatus").Text; } }
        /// <summary>
        /// Invokes the handler method directly with the form as sender, so it runs even when the
        /// button is disabled.
        /// </summary>
        protected void Click(string handler) { Call(form, handler, form, EventArgs.Empty); }

        protected List<byte[]> Sent()
        {
            // Copied under the same lock LanModule.Receive takes, so the list can be enumerated
            // while frames keep arriving.
            lock (Module.Received) return Module.Received.ToList();
        }

        /// <summary>Pumps window messages until done() holds; the module answers on its own thread.</summary>
        protected static bool Pump(Func<bool> done, int ms = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // Checked once more after the timeout so a condition that became true during the last
            // sleep still counts.
            return done();
        }

        protected void WaitStatus(string status)
        {
            // Also requires buttonRD to be enabled, so the form has reached its end state and not
            // only its status text.
            Assert.True(Pump(() => Status == status && C<Button>("buttonRD").Enabled), "timed out waiting for " + status);
        }

        /// <summary>Stores a 32-bit value big-endian, as SiustiData packs it by hand.</summary>
        protected static void BE(byte[] mem, int at, uint value)
        {
            // Example: 0x12345678 gives 0x12, 0x34, 0x56, 0x78 from mem[at] on.
            mem[at] = (byte)(value >> 24);
            mem[at + 1] = (byte)(value >> 16);
            mem[at + 2] = (byte)(value >> 8);
            mem[at + 3] = (byte)value;
        }

        public void Dispose()
        {
            // The timer is stopped first so it cannot tick while windows are being disposed.
            closer.Dispose();
            // ToList takes a copy because disposing a form removes it from Application.OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            // Disposed again in case it is not in Application.OpenForms; a second Dispose on a
            // form does nothing.
            if (form != null) form.Dispose();
            // Lets messages left by the closed windows run before the next test starts.
            Application.DoEvents();
            Environment.SetEnvironmentVariable("LANMODULE_PRODUCT", null);
        }
    }
}
