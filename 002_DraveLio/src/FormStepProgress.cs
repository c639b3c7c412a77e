/*
 * Shows a progress window for a multi-step job: a title line, a bar scaled to the step count, and
 * a timestamped log list. SetStep and AddLog can be called from any thread. Off the UI thread they
 * re-post themselves through BeginInvoke; on the UI thread they update the controls and pump
 * messages so the window repaints during long work on that thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// Carries a step number, a message and extra detail text as one plain value object with no
    /// logic of its own.
    /// </summary>
    public sealed class ImportProgressInfo
    {
        public int StepIndex { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
    }

    public sealed class FormStepProgress : Form
    {
        private Label lblTitle;
        private ProgressBar progressBar;
        private ListBox lstLog;

        public FormStepProgress(string title, int maxSteps)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            ClientSize = new Size(620, 360);

            lblTitle = new Label();
            lblTitle.AutoSize = false;
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            lblTitle.Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold);
            lblTitle.Location = new Point(15, 15);
            lblTitle.Size = new Size(590, 30);
            lblTitle.Text = Lang.TMulti("dbbackup.step_prepare", "准备中...");
            Controls.Add(lblTitle);

            progressBar = new ProgressBar();
            progressBar.Location = new Point(15, 55);
            progressBar.Size = new Size(590, 24);
            progressBar.Minimum = 0;
            // Math.Max keeps the maximum at 1 or more, so a step count of 0 or less still produces
            // a valid bar.
            progressBar.Maximum = Math.Max(1, maxSteps);
            progressBar.Value = 0;
            Controls.Add(progressBar);

            lstLog = new ListBox();
            lstLog.Location = new Point(15, 95);
            lstLog.Size = new Size(590, 245);
            Controls.Add(lstLog);
        }

        /// <summary>
        /// Clamps the index to the bar's range before assigning it, because ProgressBar.Value
        /// rejects values outside that range. For example, with maxSteps 5, SetStep(7, "Copy")
        /// shows 5/5. The formatted title is also written to the log.
        /// </summary>
        public void SetStep(int stepIndex, string message)
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once, so a worker thread does not
                // wait for the update to happen.
                this.BeginInvoke(new Action<int, string>(SetStep), new object[] { stepIndex, message });
                return;
            }

            if (stepIndex < progressBar.Minimum) stepIndex = progressBar.Minimum;
            if (stepIndex > progressBar.Maximum) stepIndex = progressBar.Maximum;

            progressBar.Value = stepIndex;
            lblTitle.Text = string.Format(Lang.TMulti("dbbackup.step_fmt", "当前步骤：{0}/{1} - {2}"), 
                stepIndex.ToString(), progressBar.Maximum.ToString(), message ?? "");

            AddLog(lblTitle.Text);
            Application.DoEvents();
        }

        public void AddLog(string text)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(AddLog), new object[] { text });
                return;
            }

            // Blank or whitespace text is not logged, but messages are still pumped below.
            if (!string.IsNullOrWhiteSpace(text))
            {
                lstLog.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + text);
                // Setting TopIndex to the last item keeps the newest entry in view.
                lstLog.TopIndex = lstLog.Items.Count - 1;
            }

            Application.DoEvents();
        }
    }
}
