/*
 * Edits, tests and stores SQL Server login settings in a Key=Value text file beside the
 * executable. The constructor builds the controls first, then LoadConfig fills them from the file,
 * so saved values replace the built-in defaults. The test button builds a connection string on the
 * UI thread, opens the connection on a worker task and reports back through Invoke. Saving writes
 * the fields back and passes the password through CrossMachineCryptoHelper when the checkbox is
 * set. All messages go through UpdateStatus, and any edit to a text box clears the message.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaVex
{
    public class FormConfig : Form
    {
        /// <summary>
        /// The path is resolved against the application base directory rather than the current
        /// directory, and the file holds one Key=Value pair per line.
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbconfig");
        private Label lblTitle;
        private Label lblServer, lblDatabase, lblUser, lblPassword, lblStatus;
        private TextBox txtServer, txtDatabase, txtUser, txtPassword;
        private Button btnTest, btnSave, btnClose;
        private CheckBox chkSavePassword;

        public FormConfig()
        {
            // Order matters: LoadConfig writes into the text boxes and status label, which exist
            // only after InitializeComponent has run.
            InitializeComponent();
            LoadConfig();
        }

        #region User interface initialization
        /// <summary>
        /// Rows are placed at topY + lineHeight * n, with each label 6 px lower so its text lines
        /// up with the box. For the password row, n = 3 puts the box at y 212 and the label at 218.
        /// CreateButton is a local function that shares the palette and fonts.
        /// </summary>
        private void InitializeComponent()
        {
            // Color palette
            Color bg = Color.FromArgb(242, 242, 247);
            Color card = Color.White;   
            Color text = Color.FromArgb(28, 28, 30);
            Color sub = Color.FromArgb(110, 110, 115);
            Color border = Color.FromArgb(229, 229, 234);
            Color primary = Color.White;
            Color primaryText = Color.FromArgb(28, 28, 30);
            Color hover = Color.FromArgb(245, 245, 247);
            Color down = Color.FromArgb(235, 235, 240);

            Font fontTitle = new Font("Segoe UI", 18, FontStyle.Bold);
            Font fontLabel = new Font("Segoe UI", 11, FontStyle.Regular);
            Font fontInput = new Font("Segoe UI", 11, FontStyle.Regular);
            Font fontBtn = new Font("Segoe UI", 11, FontStyle.Regular);

            Text = "OBSAREN Lite - Configuración de la BD";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(540, 420);
            BackColor = bg;
            Font = fontLabel;

            // Card panel
            var cardPanel = new Panel
            {
                Location = new Point(16, 16),
                Size = new Size(ClientSize.Width - 32, ClientSize.Height - 32),
                BackColor = card
            };
            Controls.Add(cardPanel);

            // Border drawing for card
            cardPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(border, 1))
                    e.Graphics.DrawRectangle(pen, 0, 0, cardPanel.Width - 1, cardPanel.Height - 1);
            };

            // Title
            lblTitle = new Label
            {
                Text = "Configuración de la BD",
                Font = fontTitle,
                ForeColor = text,
                AutoSize = true,
                Location = new Point(24, 20)
            };

            // Unified width and default layout parameters
            int labelX = 24;
            int inputX = 140;
            int topY = 80;
            int lineHeight = 44;
            int inputWidth = 320;
            int inputHeight = 30;

            // Server
            lblServer = new Label { Text = "Servidor：", Font = fontLabel, ForeColor = sub, AutoSize = true, Location = new Point(labelX, topY + 6) };
            txtServer = new TextBox { Font = fontInput, Size = new Size(inputWidth, inputHeight), Location = new Point(inputX, topY), BackColor = primary, ForeColor = primaryText, BorderStyle = BorderStyle.FixedSingle, Text = "localhost" };
            txtServer.TextChanged += (s, e) => UpdateStatus("");

            // Database
            lblDatabase = new Label { Text = "BD：", Font = fontLabel, ForeColor = sub, AutoSize = true, Location = new Point(labelX, topY + lineHeight + 6) };
            txtDatabase = new TextBox { Font = fontInput, Size = new Size(inputWidth, inputHeight), Location = new Point(inputX, topY + lineHeight), BackColor = primary, ForeColor = primaryText, BorderStyle = BorderStyle.FixedSingle, Text = "Obsaren_Lite" };
            txtDatabase.TextChanged += (s, e) => UpdateStatus("");

            // User
            lblUser = new Label { Text = "Usuario：", Font = fontLabel, ForeColor = sub, AutoSize = true, Location = new Point(labelX, topY + lineHeight * 2 + 6) };
            txtUser = new TextBox { Font = fontInput, Size = new Size(inputWidth, inputHeight), Location = new Point(inputX, topY + lineHeight * 2), BackColor = primary, ForeColor = primaryText, BorderStyle = BorderStyle.FixedSingle, Text = "sa" };
            txtUser.TextChanged += (s, e) => UpdateStatus("");

            // Password
            lblPassword = new Label { Text = "Contraseña：", Font = fontLabel, ForeColor = sub, AutoSize = true, Location = new Point(labelX, topY + lineHeight * 3 + 6) };
            txtPassword = new TextBox { Font = fontInput, Size = new Size(inputWidth, inputHeight), Location = new Point(inputX, topY + lineHeight * 3), BackColor = primary, ForeColor = primaryText, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true };
            txtPassword.TextChanged += (s, e) => UpdateStatus("");

            // Save password
            chkSavePassword = new CheckBox { Text = "Guardar", Font = new Font("Segoe UI", 10, FontStyle.Regular), ForeColor = sub, AutoSize = true, Location = new Point(inputX, topY + lineHeight * 4 - 6), Checked = true, BackColor = card };

            // Status
            lblStatus = new Label { Text = "", Font = new Font("Segoe UI", 10, FontStyle.Regular), ForeColor = sub, AutoSize = true, Location = new Point(inputX, topY + lineHeight * 4 + 22) };

            // Button row y position
            int buttonRowY = 320;
            // Button
            btnTest = CreateButton("Probar Conexión", 120, 42);
            btnTest.Location = new Point(24, buttonRowY);
            btnTest.Click += BtnTest_Click;

            btnSave = CreateButton("Guardar", 120, 42);
            btnSave.Location = new Point(160, buttonRowY);
            btnSave.Click += BtnSave_Click;

            btnClose = CreateButton("Cerrar", 120, 42);
            btnClose.Location = new Point(296, buttonRowY);
            btnClose.Click += (s, e) => Close();

            // Assembling
            cardPanel.Controls.Add(lblTitle);
            cardPanel.Controls.Add(lblServer); cardPanel.Controls.Add(txtServer);
            cardPanel.Controls.Add(lblDatabase); cardPanel.Controls.Add(txtDatabase);
            cardPanel.Controls.Add(lblUser); cardPanel.Controls.Add(txtUser);
            cardPanel.Controls.Add(lblPassword); cardPanel.Controls.Add(txtPassword);
            cardPanel.Controls.Add(chkSavePassword);
            cardPanel.Controls.Add(lblStatus);
            cardPanel.Controls.Add(btnTest); cardPanel.Controls.Add(btnSave); cardPanel.Controls.Add(btnClose);

            Button CreateButton(string textBtn, int width, int height)
            {
                return new Button
                {
                    Text = textBtn,
                    Font = fontBtn,
                    Size = new Size(width, height),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = text,
                    Cursor = Cursors.Hand,
                    FlatAppearance = { BorderSize = 1, BorderColor = border, MouseOverBackColor = hover, MouseDownBackColor = down }
                };
            }
        }
        #endregion

        #region Configuration file operations
        private void LoadConfig()
        {
            // A missing file is not treated as an error: the defaults stay and a prompt is shown.
            if (!File.Exists(ConfigFilePath))
            {
                UpdateStatus("Complete los datos de conexión");
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(ConfigFilePath);
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || !line.Contains("=")) continue;

                    // Splitting at the first '=' keeps any later '=' in the value, so
                    // "Password=ab=c" gives key "Password" and value "ab=c".
                    int separatorIndex = line.IndexOf('=');
                    string key = line.Substring(0, separatorIndex).Trim();
                    string value = line.Substring(separatorIndex + 1).Trim();

                    // Keys match case-insensitively, and unknown keys, including the "Version"
                    // line written by BtnSave_Click, fall through and are ignored.
                    switch (key.ToLower())
                    {
                        case "server":
                            txtServer.Text = value;
                            break;
                        case "database":
                            txtDatabase.Text = value;
                            break;
                        case "user":
                            txtUser.Text = value;
                            break;
                        case "password":
                            string decrypted = CrossMachineCryptoHelper.DecryptStringSafe(value);
                            // Only a non-empty result replaces the password box.
                            if (!string.IsNullOrEmpty(decrypted))
                            {
                                txtPassword.Text = decrypted;
                            }
                            break;
                    }
                }
                UpdateStatus("Configuración previa cargada correctamente");
            }
            catch (Exception ex)
            {
                UpdateStatus($"Fallo al cargar el archivo de configuración：{ex.Message}");
            }
        }

        private void BtnTest_Click(object sender, EventArgs e)
        {
            string server = txtServer.Text.Trim();
            string database = txtDatabase.Text.Trim();
            string user = txtUser.Text.Trim();
            string password = txtPassword.Text.Trim();

            // The password may be empty; only server, database and user are required.
            if (server == "" || database == "" || user == "")
            {
                UpdateStatus("Faltan datos por completar");
                return;
            }

            // The string is built here on the UI thread because the worker task below must not
            // read the controls.
            string connStr = BuildConnectionString();

            // The button stays disabled until one of the Invoke callbacks re-enables it, which
            // blocks a second concurrent test.
            btnTest.Enabled = false;
            btnTest.Text = "Probando...";

            Task.Run(() =>
            {
                try
                {
                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand("SELECT @@VERSION", conn))
                        {
                            cmd.ExecuteScalar();
                        }

                        // Invoke runs the UI update on the form's thread, and both the success
                        // path and the failure path restore the button.
                        Invoke(new Action(() =>
                        {
                            btnTest.Enabled = true;
                            btnTest.Text = "Probar Conexión";
                            UpdateStatus("✓ Conexión establecida correctamente", Color.Green);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    Invoke(new Action(() =>
                    {
                        btnTest.Enabled = true;
                        btnTest.Text = "Probar Conexión";
                        UpdateStatus($"✗ Fallo de conexión：{ex.Message}", Color.Red);
                    }));
                }
            });
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            string server = txtServer.Text.Trim();
            string database = txtDatabase.Text.Trim();
            string user = txtUser.Text.Trim();
            string password = txtPassword.Text.Trim();

            if (server == "" || database == "" || user == "")
            {
                UpdateStatus("¡Por favor, complete toda la información!\r\n");
                return;
            }

            // When the box is unchecked, the password text is written as entered.
            string encryptedPassword = chkSavePassword.Checked
                ? CrossMachineCryptoHelper.EncryptString(password)
                : password;

            // The key names match what LoadConfig parses.
            string[] lines =
            {
                "Version=2",
                $"Server={server}",
                $"Database={database}",
                $"User={user}",
                $"Password={encryptedPassword}"
            };

            try
            {
                File.WriteAllLines(ConfigFilePath, lines);

                // The file is already written at this point, so a round-trip mismatch only turns
                // the message into a warning.
                if (chkSavePassword.Checked)
                {
                    string verify = CrossMachineCryptoHelper.DecryptStringSafe(encryptedPassword);
                    if (verify != password)
                    {
                        UpdateStatus("⚠ Se guardó correctamente, pero falló la validación de la contraseña", Color.Orange);
                        return;
                    }
                }

                UpdateStatus("✓ ¡Configuración guardada! ", Color.Green);
            }
            catch (Exception ex)
            {
                UpdateStatus($"✗ Error al guardar：{ex.Message}", Color.Red);
            }
        }
        #endregion

        #region Tool methods
        /// <summary>
        /// The method reads the controls directly, so it must run on the UI thread, and
        /// ConnectTimeout limits a test against an unreachable server to about 10 seconds.
        /// </summary>
        private string BuildConnectionString()
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = txtServer.Text.Trim(),
                InitialCatalog = txtDatabase.Text.Trim(),
                UserID = txtUser.Text.Trim(),
                Password = txtPassword.Text.Trim(),
                MultipleActiveResultSets = true,
                ConnectTimeout = 10
            };
            return builder.ConnectionString;
        }

        private void UpdateStatus(string message)
        {
            // Messages passed with one argument are shown in yellow.
            UpdateStatus(message, Color.Yellow);
        }

        private void UpdateStatus(string message, Color color)
        {
            // Callers on other threads are marshalled to the label's thread before the assignment.
            if (lblStatus.InvokeRequired)
            {
                lblStatus.Invoke(new Action(() =>
                {
                    lblStatus.Text = message;
                    lblStatus.ForeColor = color;
                }));
                return;
            }

            lblStatus.Text = message;
            lblStatus.ForeColor = color;
        }
        #endregion
    }
}
