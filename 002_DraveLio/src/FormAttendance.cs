/*
 * Punch clock dialog for one user: the IN and OUT buttons each insert a row into dbo.Attendance,
 * and the grid then reloads that user's punches since local midnight. Every statement is prefixed
 * with a create-if-absent table script, so the first punch or load on a new database creates the
 * table. A one-second timer keeps the clock label current from Load until the form closes.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 员工打卡：上班 / 下班，记录写入 dbo.Attendance（表不存在时自动建立），并列出当天记录。
    /// </summary>
    public class FormAttendance : Form
    {
        private readonly string _connStr;
        private readonly int _userId;
        private readonly string _fullName;
        private readonly DataGridView dgv;
        private readonly Label lblClock;
        /// <summary>
        /// Resolves to the Windows Forms timer, so Tick runs on the UI thread and may set the label
        /// directly.
        /// </summary>
        private readonly Timer _timer;

        public FormAttendance(string connStr, int userId, string fullName)
        {
            _connStr = connStr;
            _userId = userId;
            _fullName = fullName ?? "";

            Text = Lang.TMulti("attendance.title", "打卡");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 420);
            Font = new Font("Segoe UI", 11f);
            BackColor = Color.White;

            lblClock = new Label { Dock = DockStyle.Top, Height = 70, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 20f, FontStyle.Bold) };
            var lblUser = new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleCenter, Text = _fullName };
            var buttons = new TableLayoutPanel { Dock = DockStyle.Top, Height = 64, ColumnCount = 2, Padding = new Padding(8) };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.Controls.Add(MakeButton(Lang.TMulti("attendance.in", "上班打卡"), "IN", Color.FromArgb(52, 199, 89)), 0, 0);
            buttons.Controls.Add(MakeButton(Lang.TMulti("attendance.out", "下班打卡"), "OUT", Color.FromArgb(255, 149, 0)), 1, 0);
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // Docked controls are laid out starting from the last one added. Adding the Fill grid
            // first and the clock last stacks clock, user name and buttons from the top and gives
            // the grid the rest.
            Controls.Add(dgv);
            Controls.Add(buttons);
            Controls.Add(lblUser);
            Controls.Add(lblClock);

            _timer = new Timer { Interval = 1000 };
            _timer.Tick += (s, e) => lblClock.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The label is set once on Load so it is not empty for the first second, before the
            // timer's first Tick.
            Load += (s, e) => { lblClock.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); _timer.Start(); LoadToday(); };
            FormClosed += (s, e) => _timer.Dispose();
        }

        private Button MakeButton(string text, string type, Color color)
        {
            var b = new Button { Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = new Font("Segoe UI", 12f, FontStyle.Bold) };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (s, e) => Punch(type);
            return b;
        }

        /// <summary>
        /// The IF OBJECT_ID guard makes the create a no-op once the table exists, which is why the
        /// script can run before every insert and select.
        /// </summary>
        private const string EnsureTable = @"IF OBJECT_ID('dbo.Attendance','U') IS NULL
CREATE TABLE dbo.Attendance (AttendanceID int IDENTITY(1,1) NOT NULL PRIMARY KEY, UserID int NOT NULL, UserName nvarchar(100) NULL, PunchType nvarchar(10) NOT NULL, PunchTime datetime NOT NULL);";

        /// <summary>Writes one punch (IN / OUT) with the current time.</summary>
        private void Punch(string type)
        {
            try
            {
                // PunchTime comes from the server's GETDATE(), not from the clock shown on the
                // form. Each click adds a new row, and repeated punches of the same type are all
                // kept. The grid refreshes only after a successful insert.
                SalesCart.Query(_connStr, EnsureTable + " INSERT INTO dbo.Attendance (UserID, UserName, PunchType, PunchTime) VALUES (@u, @n, @t, GETDATE());", p =>
                {
                    p.AddWithValue("@u", _userId);
                    p.AddWithValue("@n", _fullName);
                    p.AddWithValue("@t", type);
                });
                LoadToday();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Lang.TMulti("attendance.failed", "打卡失败：") + ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LoadToday()
        {
            // Any failure while loading is swallowed and the grid keeps what it showed, so a punch
            // can be saved while the list stays stale.
            try
            {
                // Rows are filtered from DateTime.Today, the client's local midnight. The aliases
                // Tipo and Hora become the grid's column headers.
                dgv.DataSource = SalesCart.Query(_connStr, EnsureTable + @" SELECT PunchType AS [Tipo], PunchTime AS [Hora] FROM dbo.Attendance
WHERE UserID = @u AND PunchTime >= @d ORDER BY PunchTime", p =>
                {
                    p.AddWithValue("@u", _userId);
                    p.AddWithValue("@d", DateTime.Today);
                });
            }
            catch { }
        }
    }
}
