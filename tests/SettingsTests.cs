/*
 * Drives the settings dialog and Settings.Load against the real current-user registry key, which
 * is deleted before and after every test. Each test changes the dialog's controls from its Shown
 * handler, closes it with a button or Close, then checks what was stored or what the next Load
 * returns.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JollySaver.Tests
{
    // These tests write the current user's Software\JollySaver key and remove it afterwards.
    public class SettingsTests : System.IDisposable
    {
        const string KEY = @"Software\JollySaver";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with no key, and false
        /// keeps the delete from throwing when the key is absent.
        /// </summary>
        public SettingsTests() { Registry.CurrentUser.DeleteSubKeyTree(KEY, false); }
        public void Dispose() { Registry.CurrentUser.DeleteSubKeyTree(KEY, false); }

        static T[] All<T>(Control c) where T : Control
        {
            // Collects matching controls depth first, a parent before its own children, in
            // Controls order, and the tests' [0] and [1] indexes rely on this order.
            return c.Controls.Cast<Control>().SelectMany(x => (x is T t ? new[] { t } : new T[0]).Concat(All<T>(x))).ToArray();
        }

        // Opens the dialog as Program does, lets `act` change it once shown, and returns how it closed.
        static DialogResult RunDialog(System.Action<ConfigForm> act)
        {
            using (var cf = new ConfigForm(Settings.Load()))
            {
                // Shown fires once the dialog is on screen inside ShowDialog's modal loop, so act
                // must close the dialog or ShowDialog never returns.
                cf.Shown += (a, b) => act(cf);
                return cf.ShowDialog();
            }
        }

        static Button Btn(Form f, string text) { return All<Button>(f).Single(b => b.Text == text); }

        [Fact]
        public void OkStoresAllFourAndLoadReadsThemBack()
        {
            var r = RunDialog(cf =>
            {
                All<ComboBox>(cf)[0].SelectedIndex = 0;
                var nums = All<NumericUpDown>(cf);
                nums[0].Value = 120;
                nums[1].Value = 4000;
                All<CheckBox>(cf)[0].Checked = false;
                Btn(cf, "OK").PerformClick();
            });
            Assert.Equal(DialogResult.OK, r);
            var s = Settings.Load();
            Assert.Equal(new object[] { 0, 120, false, 4000 }, new object[] { s.Density, s.SceneSeconds, s.Hdr, s.PeakNits });
            // The next start shows what was stored.
            RunDialog(cf =>
            {
                Assert.Equal("Sparse", All<ComboBox>(cf)[0].Text);
                Assert.Equal(120, All<NumericUpDown>(cf)[0].Value);
                // Hdr was stored as false, so the peak box opens disabled.
                Assert.False(All<NumericUpDown>(cf)[1].Enabled);
                cf.Close();
            });
        }

        [Fact]
        public void CancelOrClosingStoresNothing()
        {
            RunDialog(cf => { All<NumericUpDown>(cf)[0].Value = 200; Btn(cf, "Cancel").PerformClick(); });
            RunDialog(cf => { All<NumericUpDown>(cf)[0].Value = 200; cf.Close(); });
            // Neither way out may create the key, so Load falls back to the default of 20 seconds.
            Assert.Null(Registry.CurrentUser.OpenSubKey(KEY));
            Assert.Equal(20, Settings.Load().SceneSeconds);
        }

        [Fact]
        public void PeakIsGreyedWhileHdrIsOff()
        {
            RunDialog(cf =>
            {
                var hdr = All<CheckBox>(cf)[0];
                var peak = All<NumericUpDown>(cf)[1];
                Assert.True(hdr.Checked && peak.Enabled);
                hdr.Checked = false;
                Assert.False(peak.Enabled);
                hdr.Checked = true;
                Assert.True(peak.Enabled);
                cf.Close();
            });
        }

        [Fact]
        public void LoadBringsStoredValuesIntoRange()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(KEY))
            {
                k.SetValue("Density", 7); k.SetValue("SceneSeconds", 3); k.SetValue("Hdr", 5); k.SetValue("PeakNits", 50000);
            }
            var s = Settings.Load();
            // Each value is clamped: 7 to 2, 3 to 15, 5 to 1 (true) and 50000 to 10000, and the
            // second write takes -1 to 0, 999 to 300 and 1 to 400.
            Assert.Equal(new object[] { 2, 15, true, 10000 }, new object[] { s.Density, s.SceneSeconds, s.Hdr, s.PeakNits });
            using (var k = Registry.CurrentUser.CreateSubKey(KEY)) { k.SetValue("Density", -1); k.SetValue("SceneSeconds", 999); k.SetValue("PeakNits", 1); }
            s = Settings.Load();
            Assert.Equal(new object[] { 0, 300, 400 }, new object[] { s.Density, s.SceneSeconds, s.PeakNits });
            // The dialog accepts what Load gives.
            Assert.Equal(DialogResult.Cancel, RunDialog(cf => cf.Close()));
        }
    }
}
