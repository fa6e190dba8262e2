/*
 * Exercises the installer wizard end to end by opening real InstallerForm windows, clicking
 * buttons found by their visible text, and then checking the files extracted into
 * LocalApplicationData\KcsTool and the Excel add-in entries under the user's Office Options keys.
 * The constructor wipes the install folder and both registry hives' Software trees, so every test
 * starts from a machine with nothing installed. Helpers chain into short flows: Open shows a form,
 * Next advances one page, and Install agrees to the terms and installs. Answer replies to message
 * boxes on a timer, and Installs64Bit reports which payload the installer chose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace KcsInstaller.Tests
{
    /// <summary>
    /// Drives the real wizard as a user does. The test project's run settings point HOME (Mono's
    /// CurrentUser registry), XDG_DATA_HOME (LocalApplicationData) and MONO_REGISTRY_PATH
    /// (LocalMachine) at bin/testroot, so no test touches the real user's registry or folders.
    /// </summary>
    public class WizardTests : IDisposable
    {
        private const string Options16 = @"Software\Microsoft\Office\16.0\Excel\Options";
        private const string Options15 = @"Software\Microsoft\Office\15.0\Excel\Options";
        /// <summary>
        /// Resolves under testroot because of the run settings, and holds the fake EXCEL.EXE and
        /// the KcsTool install folder.
        /// </summary>
        private readonly string _dataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private readonly string _installDir;
        /// <summary>
        /// Every form opened through Open is kept here so Dispose can release it, including forms a
        /// test never closes.
        /// </summary>
        private readonly List<Form> _forms = new List<Form>();

        public WizardTests()
        {
            // These checks run before the deletes below, so a missing run setting fails the test
            // instead of wiping the real user's folders or registry.
            Assert.Contains("testroot", Environment.GetEnvironmentVariable("HOME"));
            Assert.Contains("testroot", Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
            Assert.Contains("testroot", _dataDir);
            _installDir = Path.Combine(_dataDir, "KcsTool");
            if (Directory.Exists(_installDir)) Directory.Delete(_installDir, true);
            Directory.CreateDirectory(_dataDir);
            // With false as the second argument, a Software key that does not exist yet is ignored
            // instead of throwing.
            Registry.CurrentUser.DeleteSubKeyTree("Software", false);
            Registry.LocalMachine.DeleteSubKeyTree("Software", false);
        }

        public void Dispose()
        {
            foreach (var form in _forms) form.Dispose();
        }

        [Fact]
        public void StartShowsWelcomeAndButtonsMoveBetweenPages()
        {
            var form = Open();
            // On the first page, the welcome text carries the assembly version, and the back
            // button is hidden.
            Assert.True(Shown(form, "v" + typeof(InstallerForm).Assembly.GetName().Version));
            Assert.False(Shown(form, "< Quay lại"));

            Click(form, "Tiếp theo >");
            Assert.True(Shown(form, "Điều khoản sử dụng"));
            Click(form, "< Quay lại");
            Assert.True(Shown(form, "Chào mừng đến với trình cài đặt\nKCS Tool"));

            Click(form, "Hủy");
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void FreshInstallNeedsAgreementThenExtractsPayloadAndRegistersXll()
        {
            var form = Open();
            Click(form, "Tiếp theo >");
            Assert.False(Find<Button>(form, "Cài đặt").Enabled);
            Find<CheckBox>(form, "Tôi đồng ý với các điều khoản sử dụng").Checked = true;
            // The timer can only tick while the install click is pumping messages, so the Close
            // call lands in the middle of writing the files.
            using (var timer = new Timer { Interval = 200 })
            {
                // The window's close button, pressed once while the files are being written.
                timer.Tick += (s, e) => { timer.Stop(); form.Close(); };
                timer.Start();
                Click(form, "Cài đặt");
            }

            // The form must survive the close request and still reach the finished page.
            Assert.False(form.IsDisposed);
            Assert.True(Shown(form, "Hoàn tất"));
            var payload = typeof(InstallerForm).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith("payload.")).ToList();
            // Every resource whose name starts with "payload." becomes one file, and the folder
            // must hold exactly that many files.
            Assert.Equal(14, payload.Count);
            Assert.Equal(14, Directory.GetFiles(_installDir).Length);
            foreach (var name in payload)
                Assert.Equal(Resource(name), File.ReadAllBytes(Path.Combine(_installDir, name.Substring(8))));
            // With no other add-ins registered, the entry goes into the first slot, OPEN, as /R
            // followed by the quoted path.
            Assert.Equal("/R \"" + Path.Combine(_installDir, "KcsTool.xll") + "\"", Value(Options16, "OPEN"));
        }

        [Fact]
        public void BitnessComesFromExeHeaderThenClickToRunThenOutlook()
        {
            const string office = @"Software\Microsoft\Office";
            string exe = Path.Combine(_dataDir, "EXCEL.EXE");

            // Installs64Bit wipes the LocalMachine Software tree after each call, so each step
            // below sees only the keys set since the previous check. Here only the App Paths entry
            // exists, pointing at a header with machine 0x8664.
            WritePe(exe, 0x8664);
            SetMachine(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe", "", exe);
            Assert.True(Installs64Bit());

            // Only ClickToRun's Platform is set at this point.
            SetMachine(office + @"\ClickToRun\Configuration", "Platform", "x64");
            Assert.True(Installs64Bit());

            // Only the Outlook Bitness value is set at this point.
            SetMachine(office + @"\16.0\Outlook", "Bitness", "x64");
            Assert.True(Installs64Bit());

            // The header now holds 0x014c and is found through InstallRoot, while ClickToRun still
            // says x64. Because the result is false, the header takes precedence over ClickToRun.
            WritePe(exe, 0x014c);
            SetMachine(office + @"\16.0\Excel\InstallRoot", "Path", _dataDir);
            SetMachine(office + @"\ClickToRun\Configuration", "Platform", "x64");
            Assert.False(Installs64Bit());
        }

        [Fact]
        public void ReinstallReplacesOldEntryInFirstFreeSlotAndKeepsOtherAddins()
        {
            // An existing KcsTool.xll in the install folder makes the wizard show its
            // already-installed page before the terms page.
            Directory.CreateDirectory(_installDir);
            File.WriteAllText(Path.Combine(_installDir, "KcsTool.xll"), "old");
            SetUser(Options16, "OPEN", "/R \"C:\\Other\\Other.xll\"");
            SetUser(Options16, "OPEN1", "/R \"C:\\Old\\KcsTool.xll\"");

            var form = Open();
            Click(form, "Tiếp theo >");
            Assert.True(Shown(form, "Đã cài đặt"));
            Click(form, "Tiếp theo >");
            Install(form);

            Assert.True(Shown(form, "Hoàn tất"));
            Assert.Equal(Resource("payload.KcsTool.xll"), File.ReadAllBytes(Path.Combine(_installDir, "KcsTool.xll")));
            Assert.Equal("/R \"C:\\Other\\Other.xll\"", Value(Options16, "OPEN"));
            // The old KcsTool path in OPEN1 is dropped, and the new entry takes OPEN1 because OPEN
            // still holds the other add-in.
            Assert.Equal("/R \"" + Path.Combine(_installDir, "KcsTool.xll") + "\"", Value(Options16, "OPEN1"));
            // Exactly one value may mention KcsTool, so the old entry must not survive beside the
            // new one.
            Assert.Single(KcsEntries(Options16));
        }

        [Fact]
        public void UninstallRemovesEveryKcsEntryAndFilesButKeys()
        {
            Install(Next(Open()));
            // The other add-in now sits in OPEN1, after the KcsTool entry in OPEN, and an old
            // entry is planted under the 15.0 key.
            SetUser(Options16, "OPEN1", "/R \"C:\\Other\\Other.xll\"");
            SetUser(Options15, "OPEN", "/R \"C:\\Old\\KcsTool.xll\"");
            File.WriteAllText(Path.Combine(_installDir, "license.key"), "licence");

            var form = Next(Open());
            Find<RadioButton>(form, "Gỡ cài đặt KCS Tool").Checked = true;
            Click(form, "Tiếp theo >");

            Assert.True(Shown(form, "Hoàn tất"));
            Assert.Empty(KcsEntries(Options16).Concat(KcsEntries(Options15)));
            Assert.Equal("/R \"C:\\Other\\Other.xll\"", Value(Options16, "OPEN1"));
            // Uninstall leaves only the two key files in the folder.
            Assert.Equal(new[] { "license.key", "public.key" },
                Directory.GetFiles(_installDir).Select(Path.GetFileName).OrderBy(n => n));
            // A new wizard goes straight from the welcome page to the terms page, so the product
            // no longer counts as installed.
            Assert.True(Shown(Next(Open()), "Điều khoản sử dụng"));
        }

        [Fact]
        public void RunningExcelIsCancelledRefusedOrKilled()
        {
            string exe = Path.Combine(_dataDir, "EXCEL");
            // A copy of sleep named EXCEL gives a running process with that name, which lives for
            // 600 seconds.
            File.Copy("/bin/sleep", exe, true);
            var excel = Process.Start(exe, "600");
            try
            {
                var form = Next(Open());
                // Cancelling the first prompt stops the install before the folder is created.
                Answer(() => Install(form), DialogResult.Cancel);
                Assert.True(Shown(form, "Cài đặt bị hủy."));
                Assert.False(Directory.Exists(_installDir));

                form = Next(Open());
                // OK and then Yes ends the process, which must exit within 5 seconds, and the
                // install then completes.
                Answer(() => Install(form), DialogResult.OK, DialogResult.Yes);
                Assert.True(Shown(form, "Hoàn tất"));
                Assert.True(excel.WaitForExit(5000));

                excel = Process.Start(exe, "600");
                form = Next(Open());
                Find<RadioButton>(form, "Gỡ cài đặt KCS Tool").Checked = true;
                // OK and then No leaves the process running, so the uninstall fails and the add-in
                // file stays.
                Answer(() => Click(form, "Tiếp theo >"), DialogResult.OK, DialogResult.No);
                Assert.True(Shown(form, "Không thành công"));
                Assert.False(excel.HasExited);
                Assert.True(File.Exists(Path.Combine(_installDir, "KcsTool.xll")));
            }
            finally
            {
                // Ends the sleep process even when an assertion above failed.
                if (!excel.HasExited) excel.Kill();
            }
        }

        private Form Open()
        {
            var form = new InstallerForm();
            _forms.Add(form);
            form.Show();
            // Lets the form process its pending messages before the first lookup.
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Clicks the advancing button and returns the same form, so calls can be chained, as in
        /// Install(Next(Open())).
        /// </summary>
        private static Form Next(Form form)
        {
            Click(form, "Tiếp theo >");
            return form;
        }

        /// <summary>From the terms page: agree and install.</summary>
        private static void Install(Form form)
        {
            Find<CheckBox>(form, "Tôi đồng ý với các điều khoản sử dụng").Checked = true;
            Click(form, "Cài đặt");
        }

        private bool Installs64Bit()
        {
            // Starts from an empty folder so every call is a fresh install.
            if (Directory.Exists(_installDir)) Directory.Delete(_installDir, true);
            var form = Next(Open());
            Install(form);
            Assert.True(Shown(form, "Hoàn tất"));
            bool xll64 = File.ReadAllBytes(Path.Combine(_installDir, "KcsTool.xll"))
                .SequenceEqual(Resource("payload.KcsTool64.xll"));
            bool dna64 = File.ReadAllBytes(Path.Combine(_installDir, "KcsTool.dna"))
                .SequenceEqual(Resource("payload.KcsTool64.dna"));
            // The .xll and the .dna must come from the same bitness.
            Assert.Equal(xll64, dna64);
            // Clears the machine keys so the next check sees only what the test sets afterwards.
            Registry.LocalMachine.DeleteSubKeyTree("Software", false);
            return xll64;
        }

        /// <summary>Answers each message box the action opens, in order, and checks all were asked.</summary>
        private static void Answer(Action action, params DialogResult[] answers)
        {
            // Each answer is used at most once, in the order given.
            var left = new Queue<DialogResult>(answers);
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // Polls every 200 ms and answers the first open modal form, but only while the
                    // action is pumping messages.
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (box != null && left.Count > 0) box.DialogResult = left.Dequeue();
                };
                timer.Start();
                action();
            }
            // Fails if the action opened fewer boxes than the answers supplied.
            Assert.Empty(left);
        }

        private static void Click(Form form, string text)
        {
            Find<Button>(form, text).PerformClick();
            Application.DoEvents();
        }

        private static T Find<T>(Control parent, string text) where T : Control
        {
            // Single throws when no visible control or more than one visible control has this
            // text. Pages that are not shown report Visible as false, so only the current page can
            // match.
            return All(parent).OfType<T>().Single(c => c.Text == text && c.Visible);
        }

        private static bool Shown(Control parent, string text)
        {
            return All(parent).Any(c => c.Text == text && c.Visible);
        }

        /// <summary>
        /// Walks the control tree depth first, yielding each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var inner in All(c)) yield return inner;
            }
        }

        private static byte[] Resource(string name)
        {
            using (var s = typeof(InstallerForm).Assembly.GetManifestResourceStream(name))
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        /// <summary>A file with just enough DOS and PE header for the COFF machine field.</summary>
        private static void WritePe(string path, ushort machine)
        {
            // Offset 60 holds the 4-byte offset of the PE header, set to 64. The "PE\0\0"
            // signature follows at 64, and the 2-byte machine field at 68 ends inside the 70
            // bytes.
            var bytes = new byte[70];
            BitConverter.GetBytes(64).CopyTo(bytes, 60);
            new byte[] { (byte)'P', (byte)'E', 0, 0 }.CopyTo(bytes, 64);
            BitConverter.GetBytes(machine).CopyTo(bytes, 68);
            File.WriteAllBytes(path, bytes);
        }

        private static void SetMachine(string key, string name, string value)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue(name, value);
        }

        private static void SetUser(string key, string name, string value)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, value);
        }

        private static string Value(string key, string name)
        {
            // Returns null when the key is missing or the value is not a string.
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k?.GetValue(name) as string;
        }

        private static string[] KcsEntries(string key)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(key))
                return k.GetValueNames().Where(n => ((string)k.GetValue(n)).Contains("KcsTool")).ToArray();
        }
    }
}
