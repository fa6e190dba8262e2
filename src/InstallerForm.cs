/*
 * Runs a Windows Forms setup wizard that installs, reinstalls or removes an Excel add-in in the
 * user's local application data folder. The constructor checks the disk to see whether the add-in
 * is already present, and that answer fixes the page list GetPages returns. ShowPage and
 * UpdateButtons keep the visible panel and the footer buttons in step with _currentPage, which is
 * an index into that list. BtnNext_Click moves forward and, at the EULA or the uninstall choice,
 * runs DoInstall or DoUninstall synchronously on the UI thread; short sleeps and
 * Application.DoEvents let the status label, bar and log repaint between steps. Installing
 * extracts embedded payload resources, swaps in the 64-bit files when Excel is detected as 64-bit,
 * and writes an OPEN value under the user's Excel Options key; uninstalling removes those values
 * and deletes the files except the two key files. Both routines end in GoToFinish, which fills in
 * the finish page and shows it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace KcsInstaller
{
    /// <summary>
    /// Single-window wizard in which every page is a 500x312 panel stacked at the origin, and only
    /// the panel at _currentPage is visible.
    /// </summary>
    public class InstallerForm : Form
    {
        /// <summary>
        /// Reads the running assembly's version for display, falling back to the fixed string below
        /// if the version is null or reading it throws.
        /// </summary>
        private static string GetDisplayVersion()
        {
            try
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null) return v.ToString();
            }
            catch { }
            return "1.0.0.0";
        }
        /// <summary>
        /// Evaluated once when the class is first used, and shown both as "v" plus this value on
        /// the welcome bar and inside the already-installed text.
        /// </summary>
        private static readonly string Version = GetDisplayVersion();
        private const string AppName = "KCS Tool";
        private const string AppDescription = "Tiện ích hỗ trợ in ấn && quản lý hồ sơ KCS trên Excel";
        /// <summary>
        /// Per-user folder %LOCALAPPDATA%\KcsTool, fixed in the constructor; every extract, copy,
        /// registry path and delete uses it.
        /// </summary>
        private readonly string _installDir;
        /// <summary>
        /// Set only once, so GetPages returns the same list for the form's whole life and
        /// _currentPage stays a valid index into it.
        /// </summary>
        private readonly bool _alreadyInstalled;

        /// <summary>
        /// Each name is used twice: as a resource suffix, read as "payload." plus the name, and as
        /// the file name in the install folder. The 14 entries also size the install progress bar
        /// at 14 + 3 = 17 steps.
        /// </summary>
        private static readonly string[] PayloadFiles = new string[]
        {
            "KcsTool.xll", "KcsTool64.xll", "KcsTool.dna", "KcsTool64.dna",
            "KcsTool.AddIn.dll", "KcsTool.Core.dll", "KcsTool.Security.dll",
            "Microsoft.Office.Interop.Excel.dll", "Newtonsoft.Json.dll",
            "NLog.dll", "ExcelDna.IntelliSense.dll",
            "KcsTool.intellisense.xml", "KcsTool64.intellisense.xml",
            "public.key"
        };

        /// <summary>
        /// Either field stays null if its resource is missing or fails to load, and every use
        /// checks for null first.
        /// </summary>
        private Icon _appIcon;
        private Image _appLogo;

        /// <summary>
        /// All five panels are always built; _pageAlreadyInstalled simply stays hidden when
        /// GetPages leaves it out.
        /// </summary>
        private Panel _pageWelcome, _pageAlreadyInstalled, _pageEula, _pageProgress, _pageFinish;
        private Panel _panelFooter;
        private Button _btnBack, _btnNext, _btnCancel;
        private RadioButton _rdoReinstall, _rdoUninstall;
        private CheckBox _chkAgree;
        private ProgressBar _progressBar;
        private TextBox _txtLog;
        private Label _lblFinishTitle, _lblFinishMessage, _lblProgressStatus;
        /// <summary>
        /// Index into the current GetPages array, not a fixed page number: the EULA is at 1 on a
        /// fresh install and at 2 when the add-in is already installed.
        /// </summary>
        private int _currentPage;
        /// <summary>
        /// Set from the uninstall radio button when leaving the already-installed page, and read by
        /// UpdateButtons for the EULA button's text and enabled state.
        /// </summary>
        private bool _isUninstallMode;

        public InstallerForm()
        {
            _installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "KcsTool");
            // Requires both the folder and KcsTool.xll. An uninstall deletes the .xll but keeps
            // the folder with its key files, so the next run treats the machine as a fresh
            // install.
            _alreadyInstalled = Directory.Exists(_installDir) &&
                                File.Exists(Path.Combine(_installDir, "KcsTool.xll"));

            // Order matters: the icon and logo must be loaded before BuildUi, which adds picture
            // boxes only when they are non-null, and BuildUi must create the panels before
            // ShowPage(0) shows the welcome page, which is index 0 in both page lists.
            LoadAppIcon();
            BuildUi();
            ShowPage(0);
        }

        private void LoadAppIcon()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // The icon is built from the stream before the stream is disposed; a missing
                // resource just leaves _appIcon null.
                using (var s = asm.GetManifestResourceStream("app.icon"))
                {
                    if (s != null) _appIcon = new Icon(s);
                }
                // The image reads from its stream for as long as it lives, so the stream stays open.
                var logo = asm.GetManifestResourceStream("app.logo.png");
                if (logo != null) _appLogo = Image.FromStream(logo);
            }
            catch { }
        }

        private void BuildUi()
        {
            Text = "KCS Tool Setup";
            // The 360-pixel client height minus the 48-pixel footer leaves the 312 pixels that
            // each page panel uses.
            ClientSize = new Size(500, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            BackColor = SystemColors.Control;
            if (_appIcon != null) Icon = _appIcon;
            // Cancel is disabled on the progress page, and the window's close button is held
            // back there too, until the routine reaches the finish page.
            FormClosing += (s, e) => e.Cancel = GetPages()[_currentPage] == _pageProgress;

            // The footer is added first and docked to the bottom, while the pages use absolute
            // positions and fill the area above it.
            BuildFooter();
            BuildPageWelcome();
            BuildPageAlreadyInstalled();
            BuildPageEula();
            BuildPageProgress();
            BuildPageFinish();
        }

        private void BuildFooter()
        {
            // Holds the three navigation buttons at fixed x positions inside the 500-pixel width,
            // topped by a 1-pixel separator line.
            _panelFooter = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                BackColor = SystemColors.Control
            };

            var sep = new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = Color.FromArgb(190, 190, 190)
            };
            _panelFooter.Controls.Add(sep);

            _btnCancel = new Button
            {
                Text = "Hủy",
                Size = new Size(75, 26),
                Location = new Point(412, 12),
                FlatStyle = FlatStyle.System
            };
            // Close from here is allowed on every page except the progress page, where the button
            // is disabled and FormClosing would refuse anyway.
            _btnCancel.Click += (s, e) => Close();

            _btnNext = new Button
            {
                Text = "Tiếp theo >",
                Size = new Size(90, 26),
                Location = new Point(314, 12),
                FlatStyle = FlatStyle.System
            };
            _btnNext.Click += BtnNext_Click;

            // Hidden at start; UpdateButtons sets its visibility again on every page change.
            _btnBack = new Button
            {
                Text = "< Quay lại",
                Size = new Size(90, 26),
                Location = new Point(218, 12),
                FlatStyle = FlatStyle.System,
                Visible = false
            };
            _btnBack.Click += BtnBack_Click;

            _panelFooter.Controls.AddRange(new Control[] { _btnBack, _btnNext, _btnCancel });
            Controls.Add(_panelFooter);
        }

        private void BuildPageWelcome()
        {
            // Every page starts hidden, and ShowPage is the only place that makes one visible.
            _pageWelcome = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(500, 312),
                Visible = false
            };

            var leftBar = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(164, 312),
                BackColor = Color.FromArgb(35, 60, 100)
            };

            // Skipped when the logo resource could not be loaded, leaving only the version label
            // on the colored bar.
            if (_appLogo != null)
            {
                var pb = new PictureBox
                {
                    Image = _appLogo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(80, 80),
                    Location = new Point(42, 100),
                    BackColor = Color.Transparent
                };
                leftBar.Controls.Add(pb);
            }

            var lblVersion = new Label
            {
                Text = "v" + Version,
                ForeColor = Color.FromArgb(180, 200, 220),
                Font = new Font("Segoe UI", 9F),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 188),
                Size = new Size(164, 20),
                BackColor = Color.Transparent
            };
            leftBar.Controls.Add(lblVersion);

            _pageWelcome.Controls.Add(leftBar);

            var welcomeText = new Label
            {
                Text = "Chào mừng đến với trình cài đặt\nKCS Tool",
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Location = new Point(180, 20),
                Size = new Size(300, 52)
            };

            var descText = new Label
            {
                Text = "Trình cài đặt sẽ hướng dẫn bạn qua các bước cài đặt KCS Tool " +
                       "trên máy tính.\n\nKhuyến nghị đóng tất cả ứng dụng khác trước khi tiếp tục, " +
                       "đặc biệt là Microsoft Excel.\n\nNhấn \"Tiếp theo\" để tiếp tục.",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(180, 84),
                Size = new Size(300, 180)
            };

            _pageWelcome.Controls.AddRange(new Control[] { welcomeText, descText });
            Controls.Add(_pageWelcome);
        }

        private void BuildPageAlreadyInstalled()
        {
            // Built even on a fresh install so the radio button fields are never null, but shown
            // only when GetPages includes this panel.
            _pageAlreadyInstalled = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(500, 312),
                Visible = false
            };

            var header = CreatePageHeader("Đã cài đặt",
                "Chọn thao tác bạn muốn thực hiện.");

            var lblInfo = new Label
            {
                Text = "KCS Tool " + Version + " đã được cài đặt trên máy tính. " +
                       "Chọn thao tác bạn muốn thực hiện và nhấn \"Tiếp theo\" để tiếp tục.",
                Location = new Point(24, 76),
                Size = new Size(450, 44),
                Font = new Font("Segoe UI", 9F)
            };

            // Reinstall is preselected, so Next on this page goes on to the EULA unless the user
            // picks uninstall.
            _rdoReinstall = new RadioButton
            {
                Text = "Cài đặt lại / Cập nhật",
                Location = new Point(40, 134),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5F),
                Checked = true
            };

            _rdoUninstall = new RadioButton
            {
                Text = "Gỡ cài đặt KCS Tool",
                Location = new Point(40, 162),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5F)
            };

            _pageAlreadyInstalled.Controls.AddRange(new Control[]
            {
                header, lblInfo, _rdoReinstall, _rdoUninstall
            });
            Controls.Add(_pageAlreadyInstalled);
        }

        private void BuildPageEula()
        {
            _pageEula = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(500, 312),
                Visible = false
            };

            var header = CreatePageHeader("Điều khoản sử dụng",
                "Vui lòng đọc kỹ các điều khoản sau đây.");

            // Read-only text from GetEulaText; the checkbox below controls whether the install
            // button is enabled.
            var txtEula = new RichTextBox
            {
                Location = new Point(24, 72),
                Size = new Size(450, 184),
                ReadOnly = true,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 8.5F),
                BorderStyle = BorderStyle.FixedSingle,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                WordWrap = true,
                Text = GetEulaText()
            };

            _chkAgree = new CheckBox
            {
                Text = "Tôi đồng ý với các điều khoản sử dụng",
                Location = new Point(24, 266),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F)
            };
            // Re-evaluates the Next button every time the agreement box changes, so the button
            // turns on or off at once.
            _chkAgree.CheckedChanged += (s, e) => UpdateButtons();

            _pageEula.Controls.AddRange(new Control[] { header, txtEula, _chkAgree });
            Controls.Add(_pageEula);
        }

        private void BuildPageProgress()
        {
            _pageProgress = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(500, 312),
                Visible = false
            };

            var header = CreatePageHeader("Đang cài đặt",
                "Vui lòng đợi trong khi trình cài đặt hoàn tất.");

            _lblProgressStatus = new Label
            {
                Text = "Chuẩn bị...",
                Location = new Point(24, 72),
                Size = new Size(450, 20),
                Font = new Font("Segoe UI", 9F)
            };

            // Maximum and Value are set by DoInstall or DoUninstall before the first step is
            // counted.
            _progressBar = new ProgressBar
            {
                Location = new Point(24, 96),
                Size = new Size(450, 20),
                Style = ProgressBarStyle.Continuous
            };

            // Log appends each line here, so the box holds the full step history of the current
            // run.
            _txtLog = new TextBox
            {
                Location = new Point(24, 126),
                Size = new Size(450, 170),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                Font = new Font("Consolas", 8F),
                BorderStyle = BorderStyle.FixedSingle
            };

            _pageProgress.Controls.AddRange(new Control[]
            {
                header, _lblProgressStatus, _progressBar, _txtLog
            });
            Controls.Add(_pageProgress);
        }

        private void BuildPageFinish()
        {
            // Mirrors the welcome page's colored left bar and logo; the title and message labels
            // are filled later by GoToFinish.
            _pageFinish = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(500, 312),
                Visible = false
            };

            var leftBar = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(164, 312),
                BackColor = Color.FromArgb(35, 60, 100)
            };

            if (_appLogo != null)
            {
                var pb = new PictureBox
                {
                    Image = _appLogo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(80, 80),
                    Location = new Point(42, 100),
                    BackColor = Color.Transparent
                };
                leftBar.Controls.Add(pb);
            }
            _pageFinish.Controls.Add(leftBar);

            _lblFinishTitle = new Label
            {
                Text = "Hoàn tất",
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Location = new Point(180, 20),
                Size = new Size(300, 28)
            };

            // Stays empty until GoToFinish fills it with the result text.
            _lblFinishMessage = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(180, 60),
                Size = new Size(300, 200)
            };

            _pageFinish.Controls.AddRange(new Control[] { _lblFinishTitle, _lblFinishMessage });
            Controls.Add(_pageFinish);
        }

        /// <summary>
        /// Builds the white 58-pixel banner shown at the top of the three inner pages; content on
        /// those pages starts near y=72, just below it.
        /// </summary>
        private Panel CreatePageHeader(string title, string subtitle)
        {
            var panel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(500, 58),
                BackColor = Color.White
            };

            var lblTitle = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Location = new Point(24, 8),
                AutoSize = true
            };

            var lblSub = new Label
            {
                Text = subtitle,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = SystemColors.GrayText,
                Location = new Point(36, 30),
                AutoSize = true
            };

            if (_appIcon != null)
            {
                // ToBitmap creates a new bitmap on each call, so every header gets its own image.
                var logo = new PictureBox
                {
                    Image = _appIcon.ToBitmap(),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(36, 36),
                    Location = new Point(448, 10),
                    BackColor = Color.Transparent
                };
                panel.Controls.Add(logo);
            }

            // Docked to the bottom of the banner as a 1-pixel dividing line.
            var sep = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 1,
                BackColor = Color.FromArgb(200, 200, 200)
            };

            panel.Controls.AddRange(new Control[] { lblTitle, lblSub, sep });
            return panel;
        }

        /// <summary>
        /// Returns a new array on each call: a fresh install gives four pages with finish at index
        /// 3, and an existing install gives five with finish at index 4. Callers find pages by
        /// reference or through Array.IndexOf rather than by fixed numbers.
        /// </summary>
        private Panel[] GetPages()
        {
            if (_alreadyInstalled)
                return new[] { _pageWelcome, _pageAlreadyInstalled, _pageEula, _pageProgress, _pageFinish };
            return new[] { _pageWelcome, _pageEula, _pageProgress, _pageFinish };
        }

        /// <summary>
        /// Makes exactly the panel at index visible, hides all the others, then refreshes the
        /// footer; index must lie within the current page list.
        /// </summary>
        private void ShowPage(int index)
        {
            var pages = GetPages();
            _currentPage = index;

            for (int i = 0; i < pages.Length; i++)
                pages[i].Visible = (i == index);

            UpdateButtons();
        }

        private void UpdateButtons()
        {
            var pages = GetPages();
            // Stays valid as long as _currentPage is set only through ShowPage with an index from
            // the same list.
            var cur = pages[_currentPage];

            // Back appears only after the first page and never on the progress or finish page.
            _btnBack.Visible = (_currentPage > 0) &&
                               cur != _pageProgress && cur != _pageFinish;

            // On the finish page Next becomes Close and Cancel is hidden; no later page restores
            // it, since finish is the last step.
            if (cur == _pageFinish)
            {
                _btnNext.Text = "Đóng";
                _btnNext.Enabled = true;
                _btnCancel.Visible = false;
                return;
            }

            // DoEvents inside the routines still processes input, so all three buttons are
            // disabled here to stop a click from starting another action mid-run.
            if (cur == _pageProgress)
            {
                _btnNext.Enabled = false;
                _btnBack.Visible = false;
                _btnCancel.Enabled = false;
                return;
            }

            // On the EULA, Next is enabled only when the box is ticked or uninstall mode is set;
            // Cancel keeps whatever visibility the previous page gave it.
            if (cur == _pageEula)
            {
                _btnNext.Text = _isUninstallMode ? "Gỡ cài đặt" : "Cài đặt";
                _btnNext.Enabled = _chkAgree.Checked || _isUninstallMode;
            }
            else
            {
                _btnNext.Text = "Tiếp theo >";
                _btnNext.Enabled = true;
                _btnCancel.Visible = true;
            }
        }

        /// <summary>
        /// Example on a fresh install with pages [Welcome, Eula, Progress, Finish]: Next on 0 shows
        /// 1, and Next on the EULA shows index 2 and runs DoInstall, which ends on index 3.
        /// </summary>
        private void BtnNext_Click(object sender, EventArgs e)
        {
            var pages = GetPages();
            var cur = pages[_currentPage];

            if (cur == _pageFinish)
            {
                Close();
                return;
            }

            // Uninstall jumps straight from here to the progress page and skips the EULA;
            // reinstall falls through to the plain advance at the end.
            if (cur == _pageAlreadyInstalled)
            {
                _isUninstallMode = _rdoUninstall.Checked;
                if (_isUninstallMode)
                {
                    // ShowPage runs before the routine so the progress page is visible while the
                    // routine's prompts and steps run, and so FormClosing blocks closing during
                    // them.
                    int progIdx = Array.IndexOf(pages, _pageProgress);
                    ShowPage(progIdx);
                    DoUninstall();
                    return;
                }
            }

            if (cur == _pageEula)
            {
                int progIdx = Array.IndexOf(pages, _pageProgress);
                ShowPage(progIdx);
                // Runs synchronously; by the time it returns, GoToFinish has already moved to the
                // finish page.
                DoInstall();
                return;
            }

            // The bound check keeps the index inside the list, although the finish page is handled
            // earlier and never reaches this line.
            if (_currentPage < pages.Length - 1)
                ShowPage(_currentPage + 1);
        }

        private void BtnBack_Click(object sender, EventArgs e)
        {
            // Only ever lands on pages before the progress page, because Back is hidden from the
            // progress page onward.
            if (_currentPage > 0) ShowPage(_currentPage - 1);
        }

        /// <summary>
        /// Fixed agreement text shown read-only on the EULA page.
        /// </summary>
        private string GetEulaText()
        {
            return "ĐIỀU KHOẢN SỬ DỤNG PHẦN MỀM KCS TOOL\r\n\r\n" +
                   "1. GIẤY PHÉP SỬ DỤNG\r\n\r\n" +
                   "Phần mềm KCS Tool (\"Phần mềm\") được cấp phép sử dụng cho cá nhân hoặc tổ chức " +
                   "đã được cấp mã kích hoạt hợp lệ. Mỗi mã kích hoạt chỉ có hiệu lực trên một máy tính duy nhất.\r\n\r\n" +
                   "2. MỤC ĐÍCH SỬ DỤNG HỢP PHÁP\r\n\r\n" +
                   "Người dùng cam kết sử dụng Phần mềm cho các mục đích hợp pháp, bao gồm nhưng không giới hạn: " +
                   "hỗ trợ công tác quản lý chất lượng, in ấn hồ sơ, xử lý dữ liệu trong phạm vi công việc được giao.\r\n\r\n" +
                   "Người dùng KHÔNG được sử dụng Phần mềm để:\r\n" +
                   "  - Thực hiện các hành vi vi phạm pháp luật\r\n" +
                   "  - Can thiệp, phá hoại hệ thống thông tin của tổ chức/cá nhân khác\r\n" +
                   "  - Các hành vi khác không được phép theo quy định pháp luật hiện hành\r\n\r\n" +
                   "3. MIỄN TRỪ TRÁCH NHIỆM\r\n\r\n" +
                   "Phần mềm được cung cấp \"NGUYÊN TRẠNG\" (AS IS). Tác giả KHÔNG chịu trách nhiệm về bất kỳ " +
                   "thiệt hại nào phát sinh từ việc sử dụng hoặc không thể sử dụng Phần mềm, bao gồm nhưng " +
                   "không giới hạn:\r\n" +
                   "  - Mất mát dữ liệu\r\n" +
                   "  - Gián đoạn công việc\r\n" +
                   "  - Thiệt hại gián tiếp hoặc hậu quả\r\n\r\n" +
                   "Người dùng tự chịu hoàn toàn trách nhiệm nếu sử dụng Phần mềm sai mục đích hoặc vi phạm pháp luật.\r\n\r\n" +
                   "4. QUYỀN SỞ HỮU TRÍ TUỆ\r\n\r\n" +
                   "Phần mềm là tài sản trí tuệ của tác giả. Người dùng KHÔNG được:\r\n" +
                   "  - Sao chép, phân phối lại Phần mềm cho bên thứ ba\r\n" +
                   "  - Dịch ngược, tháo rời hoặc cố gắng lấy mã nguồn\r\n" +
                   "  - Sửa đổi, can thiệp vào cơ chế bảo vệ bản quyền\r\n\r\n" +
                   "5. THU HỒI GIẤY PHÉP\r\n\r\n" +
                   "Tác giả có quyền thu hồi giấy phép sử dụng bất cứ lúc nào nếu phát hiện người dùng " +
                   "vi phạm các điều khoản trên mà không cần thông báo trước.\r\n\r\n" +
                   "6. CHẤP THUẬN\r\n\r\n" +
                   "Bằng việc cài đặt Phần mềm, người dùng xác nhận đã đọc, hiểu và đồng ý tuân thủ toàn bộ " +
                   "các điều khoản nêu trên.";
        }

        /// <summary>
        /// Runs every install step on the UI thread in order: clear Excel, detect its bitness,
        /// extract the payload, swap in the 64-bit files if needed, then register. Any exception is
        /// caught at the end and sent to the finish page as a failure, and files already extracted
        /// stay in place.
        /// </summary>
        private void DoInstall()
        {
            try
            {
                // Excel gets up to three checks: ask the user to close it, offer to force-close
                // it, then confirm it is gone. Each refusal, or any process still running, ends on
                // the failure finish page.
                if (IsExcelRunning())
                {
                    if (MessageBox.Show(
                        "Microsoft Excel đang chạy.\nVui lòng lưu công việc, đóng Excel rồi bấm OK để tiếp tục.",
                        AppName,
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Warning) != DialogResult.OK)
                    {
                        GoToFinish(false, "Cài đặt bị hủy.");
                        return;
                    }
                    
                    // Checked again after OK, because the user may press OK without closing Excel,
                    // or Excel may still be shutting down.
                    if (IsExcelRunning())
                    {
                        if (MessageBox.Show(
                            "Hệ thống phát hiện Excel vẫn đang chạy ngầm.\nBạn có muốn tự động ép buộc đóng chương trình Excel để tiếp tục cài đặt không?\n\nCẢNH BÁO: Dữ liệu chưa lưu sẽ bị mất!",
                            AppName,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            // Force-closing loses unsaved workbooks, which the Yes/No prompt above
                            // warns about.
                            KillExcelProcess();
                            System.Threading.Thread.Sleep(1000); // Đợi giải phóng file
                        }
                        else
                        {
                            GoToFinish(false, "Excel vẫn đang chạy.\nVui lòng đóng Excel và thử lại.");
                            return;
                        }
                        
                        // Nothing has been written yet at this point, so stopping here leaves the
                        // machine as it was.
                        if (IsExcelRunning())
                        {
                            GoToFinish(false, "Không thể tự động đóng Excel.\nVui lòng mở Task Manager để tắt thủ công và thử lại.");
                            return;
                        }
                    }
                }

                // Step budget: one step for detection, one for each payload file and one for
                // registration, with the last filled by setting Value to Maximum; with 14 files
                // that is 1 + 14 + 1 = 16 increments, then a jump to 17.
                _progressBar.Value = 0;
                _progressBar.Maximum = PayloadFiles.Length + 3;
                Log("Bắt đầu cài đặt...");

                UpdateProgress("Phát hiện phiên bản Excel...");
                System.Threading.Thread.Sleep(150);
                string method;
                // method receives a short label naming the probe that decided, and it is used only
                // in the log.
                bool is64 = DetectExcel64Bit(out method);
                Log("  Excel: " + (is64 ? "64-bit" : "32-bit") + " (" + method + ")");
                _progressBar.Value++;
                // DoEvents lets the bar and log repaint; the sleeps only slow the steps so each
                // one stays visible.
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);

                // An existing folder from an earlier install or uninstall is reused, and files
                // already in it are overwritten below.
                if (!Directory.Exists(_installDir))
                    Directory.CreateDirectory(_installDir);
                Log("  Thư mục: " + _installDir);

                UpdateProgress("Giải nén các thành phần...");
                foreach (var f in PayloadFiles)
                {
                    // A missing resource throws here and ends the install on the failure page; a
                    // file that Excel holds open would also fail, which is why Excel is cleared
                    // first.
                    ExtractResource("payload." + f, Path.Combine(_installDir, f));
                    Log("  ✓ " + f);
                    _progressBar.Value++;
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(80);
                }

                UpdateProgress("Cấu hình hệ thống...");
                // On 64-bit Excel the 64-bit .xll and .dna overwrite the 32-bit names, so the
                // registered path is always KcsTool.xll whichever bitness was found.
                if (is64)
                {
                    File.Copy(Path.Combine(_installDir, "KcsTool64.xll"),
                              Path.Combine(_installDir, "KcsTool.xll"), true);
                    File.Copy(Path.Combine(_installDir, "KcsTool64.dna"),
                              Path.Combine(_installDir, "KcsTool.dna"), true);
                }
                System.Threading.Thread.Sleep(100);

                UpdateProgress("Đăng ký Add-in...");
                string xllPath = Path.Combine(_installDir, "KcsTool.xll");
                // Returns a text naming the Office version and the value name used, which is only
                // logged.
                string regMsg = RegisterAddin(xllPath);
                Log("  " + regMsg);
                _progressBar.Value++;
                System.Threading.Thread.Sleep(100);

                // Fills the last step directly so the bar ends full regardless of how many
                // increments came before.
                _progressBar.Value = _progressBar.Maximum;
                UpdateProgress("Hoàn tất!");
                Log("\nCài đặt thành công.");
                System.Threading.Thread.Sleep(300);

                GoToFinish(true,
                    "KCS Tool đã được cài đặt thành công.\n\n" +
                    "Mở Microsoft Excel — tab \"KCS\" sẽ xuất hiện trên thanh Ribbon.\n\n" +
                    "Nếu chưa thấy tab KCS, hãy đóng và mở lại Excel.\n\n" +
                    "Nhấn \"Đóng\" để thoát trình cài đặt.");
            }
            catch (Exception ex)
            {
                // ex.Message goes both into the log and into the finish text.
                Log("\n[LỖI] " + ex.Message);
                GoToFinish(false,
                    "Đã xảy ra lỗi trong quá trình cài đặt:\n\n" + ex.Message +
                    "\n\nVui lòng đóng Excel và thử lại.");
            }
        }

        /// <summary>
        /// Uses the same Excel checks as DoInstall, then runs two steps: remove registry entries
        /// and delete program files. The bar's three steps are two increments and a final jump to
        /// Maximum.
        /// </summary>
        private void DoUninstall()
        {
            try
            {
                if (IsExcelRunning())
                {
                    if (MessageBox.Show(
                        "Vui lòng lưu công việc, đóng Excel rồi bấm OK để gỡ cài đặt.",
                        AppName,
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Warning) != DialogResult.OK)
                    {
                        GoToFinish(false, "Gỡ cài đặt bị hủy.");
                        return;
                    }
                    
                    if (IsExcelRunning())
                    {
                        if (MessageBox.Show(
                            "Hệ thống phát hiện Excel vẫn đang chạy ngầm.\nBạn có muốn tự động ép buộc đóng chương trình Excel để tiếp tục gỡ cài đặt không?\n\nCẢNH BÁO: Dữ liệu chưa lưu sẽ bị mất!",
                            AppName,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            KillExcelProcess();
                            System.Threading.Thread.Sleep(1000);
                        }
                        else
                        {
                            GoToFinish(false, "Excel vẫn đang chạy.\nVui lòng đóng Excel và thử lại.");
                            return;
                        }
                        
                        if (IsExcelRunning())
                        {
                            GoToFinish(false, "Không thể đóng Excel.\nVui lòng mở Task Manager để tắt thủ công và thử lại.");
                            return;
                        }
                    }
                }

                // Set directly because the page header text was built for installing;
                // UpdateProgress overwrites this label at each step.
                _lblProgressStatus.Text = "Đang gỡ cài đặt...";
                _progressBar.Value = 0;
                _progressBar.Maximum = 3;
                Log("Bắt đầu gỡ cài đặt...");
                System.Threading.Thread.Sleep(200);

                UpdateProgress("Xóa đăng ký Registry...");
                // Counts the OPEN values removed across every Office version checked; a count of
                // zero is logged and is not treated as an error.
                int removed = UnregisterAddin();
                Log(string.Format("  Đã xóa {0} đăng ký.", removed));
                _progressBar.Value++;
                System.Threading.Thread.Sleep(200);

                UpdateProgress("Xóa file chương trình...");
                // Skipped if the folder is already gone, and the log line below is written only
                // when the folder existed.
                if (Directory.Exists(_installDir))
                {
                    PreserveAndDelete();
                    Log("  Đã xóa file (giữ lại license.key).");
                }
                _progressBar.Value++;
                System.Threading.Thread.Sleep(200);

                _progressBar.Value = _progressBar.Maximum;
                UpdateProgress("Hoàn tất!");
                Log("\nGỡ cài đặt thành công.");
                System.Threading.Thread.Sleep(300);

                GoToFinish(true,
                    "KCS Tool đã được gỡ khỏi hệ thống.\n\n" +
                    "Thông tin bản quyền đã được giữ lại —\n" +
                    "khi cài lại sẽ không cần kích hoạt lại.\n\n" +
                    "Nhấn \"Đóng\" để thoát.");
            }
            catch (Exception ex)
            {
                Log("\n[LỖI] " + ex.Message);
                GoToFinish(false, "Lỗi khi gỡ cài đặt:\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the top-level files of the install folder except license.key and public.key,
        /// matched by name without regard to case. Subfolders and the folder itself are left in
        /// place. A file that cannot be deleted is skipped silently, so this step never throws
        /// because of a single file. Keeping license.key is what lets a reinstall skip activation,
        /// as the finish text says.
        /// </summary>
        private void PreserveAndDelete()
        {
            foreach (var f in Directory.GetFiles(_installDir))
            {
                string name = Path.GetFileName(f);
                if (!name.Equals("license.key", StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals("public.key", StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }

        /// <summary>
        /// Colors the title green or red by result, fills in the message, and shows the finish page
        /// found by reference, so it works with either page list.
        /// </summary>
        private void GoToFinish(bool success, string message)
        {
            _lblFinishTitle.Text = success ? "Hoàn tất" : "Không thành công";
            _lblFinishTitle.ForeColor = success
                ? Color.FromArgb(0, 100, 60)
                : Color.FromArgb(180, 0, 0);
            _lblFinishMessage.Text = message;

            int finishIdx = Array.IndexOf(GetPages(), _pageFinish);
            ShowPage(finishIdx);
        }

        /// <summary>
        /// Each status change is followed by DoEvents so it paints while the UI thread stays busy
        /// with the routine.
        /// </summary>
        private void UpdateProgress(string status)
        {
            _lblProgressStatus.Text = status;
            Application.DoEvents();
        }

        /// <summary>
        /// Appends one line and processes pending messages; AppendText also moves the caret to the
        /// end, which scrolls the box to the newest line.
        /// </summary>
        private void Log(string msg)
        {
            _txtLog.AppendText(msg + Environment.NewLine);
            Application.DoEvents();
        }

        /// <summary>
        /// Copies one embedded resource to disk, creating or truncating the target. A null stream
        /// means the name is not embedded, and the exception thrown for it is reported by the
        /// calling routine.
        /// </summary>
        private void ExtractResource(string resourceName, string targetPath)
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new Exception("Không tìm thấy tài nguyên: " + resourceName);
                using (var fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                    stream.CopyTo(fs);
            }
        }

        /// <summary>
        /// Tries Office 16.0, 15.0 and then 14.0 under HKCU, and uses only the first whose
        /// Excel\Options key exists. In that key, any OPEN value already pointing at KcsTool is
        /// removed first so a reinstall does not add a duplicate entry, then the first free name
        /// among OPEN and OPEN1 to OPEN30 receives the quoted path.
        /// </summary>
        private string RegisterAddin(string xllPath)
        {
            foreach (string ver in new[] { "16.0", "15.0", "14.0" })
            {
                const string baseKey = @"Software\Microsoft\Office";
                // For 16.0 this gives Software\Microsoft\Office\16.0\Excel\Options.
                string excelKey = baseKey + @"\" + ver + @"\Excel\Options";
                using (var key = Registry.CurrentUser.OpenSubKey(excelKey, true))
                {
                    if (key == null) continue;

                    // GetValueNames returns an array, so deleting values inside this loop does not
                    // affect the iteration.
                    foreach (var name in key.GetValueNames())
                    {
                        if (name.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase))
                        {
                            var val = key.GetValue(name) as string;
                            if (val != null && val.IndexOf("KcsTool", StringComparison.OrdinalIgnoreCase) >= 0)
                                key.DeleteValue(name, false);
                        }
                    }

                    string keyName = "OPEN";
                    // Example: with OPEN and OPEN1 taken by other add-ins, slot 2 is the first
                    // free one and the value is written as OPEN2. If all 31 names are taken,
                    // keyName stays OPEN and that value is overwritten.
                    for (int slot = 0; slot <= 30; slot++)
                    {
                        string candidate = slot == 0 ? "OPEN" : "OPEN" + slot;
                        if (key.GetValue(candidate) == null)
                        {
                            keyName = candidate;
                            break;
                        }
                    }

                    // The path is wrapped in quotes after /R, so spaces in the folder path stay
                    // part of a single argument.
                    key.SetValue(keyName, "/R \"" + xllPath + "\"", RegistryValueKind.String);
                    return "Đã đăng ký vào Office " + ver + " (" + keyName + ")";
                }
            }

            // Reached only when none of the three Options keys exists; CreateSubKey builds the
            // 16.0 path, and OPEN is set directly without a slot search.
            const string fallback = @"Software\Microsoft\Office\16.0\Excel\Options";
            using (var key = Registry.CurrentUser.CreateSubKey(fallback))
            {
                key.SetValue("OPEN", "/R \"" + xllPath + "\"", RegistryValueKind.String);
            }
            return "Đã tạo đăng ký mới cho Office 16.0";
        }

        /// <summary>
        /// Unlike RegisterAddin, this visits all three versions instead of stopping at the first
        /// key found. In each it removes every value whose name starts with OPEN and whose text
        /// mentions KcsTool, ignoring case, and it returns the total removed.
        /// </summary>
        private int UnregisterAddin()
        {
            const string baseKey = @"Software\Microsoft\Office";
            int removed = 0;

            foreach (string ver in new[] { "16.0", "15.0", "14.0" })
            {
                string excelKey = baseKey + @"\" + ver + @"\Excel\Options";
                using (var key = Registry.CurrentUser.OpenSubKey(excelKey, true))
                {
                    if (key == null) continue;

                    foreach (var name in key.GetValueNames())
                    {
                        if (!name.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase)) continue;
                        var val = key.GetValue(name) as string;
                        if (val != null && val.IndexOf("KcsTool", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            key.DeleteValue(name, false);
                            removed++;
                        }
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// Matches processes named EXCEL; if the process list cannot be read, it reports Excel as
        /// not running.
        /// </summary>
        private bool IsExcelRunning()
        {
            try
            {
                return System.Diagnostics.Process.GetProcessesByName("EXCEL").Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Kills each EXCEL process in turn. The try wraps the whole loop, so an exception on one
        /// process skips the rest, and the caller's next IsExcelRunning check decides what happens
        /// after that.
        /// </summary>
        private void KillExcelProcess()
        {
            try
            {
                foreach (var proc in System.Diagnostics.Process.GetProcessesByName("EXCEL"))
                {
                    proc.Kill();
                }
            }
            catch { }
        }

        /// <summary>
        /// Probes in order: the PE header of EXCEL.EXE, then the Click-to-Run Platform value, then
        /// Outlook's Bitness under 16.0, 15.0 and 14.0; the first clear x64 or x86 answer wins.
        /// When all of them are inconclusive it returns false, and method keeps the 32-bit default
        /// label.
        /// </summary>
        private bool DetectExcel64Bit(out string method)
        {
            method = "mặc định 32-bit";

            string exePath = FindExcelExe();
            if (exePath != null)
            {
                // Only the two machine values labeled below decide here; 0 from a failed read, or
                // any other value, falls through to the registry probes.
                int machine = GetPEMachineType(exePath);
                if (machine == 0x8664) { method = "PE header x64"; return true;  }
                if (machine == 0x014c) { method = "PE header x86"; return false; }
            }

            using (var clickToRunKey = Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Office\ClickToRun\Configuration"))
            {
                // The null-conditional read turns a missing key or value into null, which matches
                // neither string and lets the next probe run.
                string platform = clickToRunKey?.GetValue("Platform") as string;
                if (platform == "x64") { method = "ClickToRun x64"; return true;  }
                if (platform == "x86") { method = "ClickToRun x86"; return false; }
            }

            foreach (string ver in new[] { "16.0", "15.0", "14.0" })
            {
                using (var outlookKey = Registry.LocalMachine.OpenSubKey(
                    @"Software\Microsoft\Office\" + ver + @"\Outlook"))
                {
                    string bitness = outlookKey?.GetValue("Bitness") as string;
                    if (bitness == "x64") { method = "Outlook x64"; return true;  }
                    if (bitness == "x86") { method = "Outlook x86"; return false; }
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for EXCEL.EXE under HKLM. It first tries the App Paths default value in the native
        /// and WOW6432Node views, then the Excel\InstallRoot Path for Office 16.0, 15.0, 14.0 and
        /// 12.0 in both views. A candidate counts only if the file exists, and the method returns
        /// null if none does.
        /// </summary>
        private string FindExcelExe()
        {
            const string appPaths   = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";
            const string appPathsW6 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";
            foreach (var apKey in new[] { appPaths, appPathsW6 })
            {
                using (var key = Registry.LocalMachine.OpenSubKey(apKey))
                {
                    // GetValue with an empty name reads the key's default value.
                    string p = key?.GetValue("") as string;
                    if (!string.IsNullOrEmpty(p) && File.Exists(p))
                        return p;
                }
            }

            foreach (string ver in new[] { "16.0", "15.0", "14.0", "12.0" })
            {
                foreach (string branch in new[] { @"SOFTWARE", @"SOFTWARE\WOW6432Node" })
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(
                        branch + @"\Microsoft\Office\" + ver + @"\Excel\InstallRoot"))
                    {
                        string path = key?.GetValue("Path") as string;
                        if (!string.IsNullOrEmpty(path))
                        {
                            string full = Path.Combine(path, "EXCEL.EXE");
                            if (File.Exists(full)) return full;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the PE Machine field. Offset 60 of the DOS header holds the 32-bit file offset of
        /// the PE signature, which is 4 bytes long and is followed directly by the 16-bit machine
        /// type. Any I/O or read error returns 0.
        /// </summary>
        private int GetPEMachineType(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                using (var br = new BinaryReader(fs))
                {
                    fs.Seek(60, SeekOrigin.Begin);
                    int peOffset = br.ReadInt32();
                    fs.Seek(peOffset, SeekOrigin.Begin);
                    // Skips the 4-byte signature without checking its contents.
                    br.ReadUInt32();
                    return br.ReadUInt16();
                }
            }
            catch { return 0; }
        }
    }
}
