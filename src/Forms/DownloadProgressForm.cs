/*
 * Shows a fixed-size dialog that reports download progress and lets the user cancel it. The caller
 * reads CancellationToken after construction and sends updates through either UpdateProgress
 * overload from any thread. It then ends with SetCompleted or SetError, and each of these calls
 * Invoke to run itself on the UI thread before touching controls. The cancel button first cancels
 * the token and then puts the dialog into its error state, after which the same button closes the
 * form. Closing the form cancels and disposes the token source.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanmeLor.UI;

namespace LanmeLor.Forms
{
    public class DownloadProgressForm : Form
    {
        private ProgressBar progressBar;
        private Label statusLabel;
        private Label detailsLabel;
        private Button cancelButton;
        /// <summary>
        /// Created in SetupForm and set to null in OnFormClosing, so it is non-null only between
        /// construction and closing.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cancellationTokenSource;
        
        /// <summary>
        /// Falls back to CancellationToken.None once the source has been disposed on close, so a
        /// token read afterwards can never be cancelled.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken => 
            _cancellationTokenSource?.Token ?? System.Threading.CancellationToken.None;

        public DownloadProgressForm()
        {
            InitializeComponent();
            SetupForm();
        }

        private void InitializeComponent()
        {
            progressBar = new ProgressBar();
            statusLabel = new Label();
            detailsLabel = new Label();
            cancelButton = new Button();
            
            this.SuspendLayout();
            
            // Form
            this.Text = "Productdatabank Downloaden";
            this.Size = new Size(500, 200);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.ShowIcon = false;
            this.BackColor = Theme.Surface;
            this.ForeColor = Theme.Text;
            
            // Status Label
            statusLabel.Location = new Point(20, 20);
            statusLabel.Size = new Size(450, 23);
            statusLabel.Text = "Voorbereiden...";
            statusLabel.Font = Theme.BodySemibold;
            
            // Progress Bar
            progressBar.Location = new Point(20, 50);
            progressBar.Size = new Size(450, 23);
            progressBar.Style = ProgressBarStyle.Continuous;
            
            // Details Label
            detailsLabel.Location = new Point(20, 85);
            detailsLabel.Size = new Size(450, 40);
            detailsLabel.Text = "Verbinden met de updateserver...";
            detailsLabel.Font = Theme.Body;
            detailsLabel.ForeColor = Theme.TextSecondary;
            
            // Cancel Button
            cancelButton.Location = new Point(350, 130);
            cancelButton.Size = new Size(120, 30);
            cancelButton.Text = "Annuleren";
            cancelButton.FlatStyle = FlatStyle.Flat;
            cancelButton.FlatAppearance.BorderColor = Theme.BorderStrong;
            cancelButton.FlatAppearance.MouseOverBackColor = Theme.Hover;
            cancelButton.BackColor = Theme.Surface;
            cancelButton.Font = Theme.BodySemibold;
            cancelButton.Cursor = Cursors.Hand;
            cancelButton.Click += CancelButton_Click;
            
            // Add controls
            this.Controls.Add(statusLabel);
            this.Controls.Add(progressBar);
            this.Controls.Add(detailsLabel);
            this.Controls.Add(cancelButton);
            
            this.ResumeLayout(false);
        }

        private void SetupForm()
        {
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();
        }

        public void UpdateProgress(Services.DownloadProgress progress)
        {
            if (this.InvokeRequired)
            {
                // Invoke runs this same overload on the UI thread and blocks the calling thread
                // until it finishes; the return keeps the background thread away from the
                // controls.
                this.Invoke(new Action<Services.DownloadProgress>(UpdateProgress), progress);
                return;
            }
            
            // The bar only accepts 0 to 100, so the value is clamped while the label shows the raw
            // number: 130 fills the bar and displays "130%".
            progressBar.Value = Math.Min(100, Math.Max(0, progress.Percentage));
            statusLabel.Text = $"{progress.Percentage}%";
            detailsLabel.Text = progress.Status;
        }

        public void UpdateProgress(int percentage, string status, string details = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int, string, string>(UpdateProgress), percentage, status, details);
                return;
            }
            
            // Unlike the other overload, the status and details text come straight from the
            // caller; the default empty details string clears the details line.
            progressBar.Value = Math.Min(100, Math.Max(0, percentage));
            statusLabel.Text = status;
            detailsLabel.Text = details;
        }

        public void SetCompleted(string details, int autoCloseSeconds = 4)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, int>(SetCompleted), details, autoCloseSeconds);
                return;
            }

            progressBar.Value = 100;
            statusLabel.Text = "Voltooid";
            detailsLabel.Text = details;
            cancelButton.Text = "Sluiten";
            // Swapping the handlers stops a later click from cancelling the token and replacing
            // the completed state with the cancellation error.
            cancelButton.Click -= CancelButton_Click;
            cancelButton.Click += (s, e) => this.Close();

            if (autoCloseSeconds > 0)
            {
                // Seconds are turned into milliseconds, so the default 4 gives a 4000 ms interval;
                // zero or a negative value skips auto-close.
                var timer = new System.Windows.Forms.Timer { Interval = autoCloseSeconds * 1000 };
                timer.Tick += (s, e) =>
                {
                    // The timer stops and disposes itself on its first tick so it fires once, and
                    // it closes the form only if the form is not already disposed.
                    timer.Stop();
                    timer.Dispose();
                    if (!this.IsDisposed)
                        this.Close();
                };
                timer.Start();
            }
        }

        public void SetError(string errorMessage)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(SetError), errorMessage);
                return;
            }
            
            progressBar.Value = 0;
            statusLabel.Text = "Fout";
            detailsLabel.Text = errorMessage;
            cancelButton.Text = "Sluiten";
            cancelButton.Click -= CancelButton_Click;
            cancelButton.Click += (s, e) => this.Close();
        }

        private void CancelButton_Click(object? sender, EventArgs e)
        {
            _cancellationTokenSource?.Cancel();
            // SetError also unhooks this handler, so after one cancel the button only closes the
            // dialog.
            SetError("Download geannuleerd door gebruiker");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_cancellationTokenSource != null)
            {
                // Skips a second Cancel when the user already cancelled with the button.
                if (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                }
            }
            
            // The field is cleared after disposal so that CancellationToken returns None instead
            // of reaching a disposed source.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            base.OnFormClosing(e);
        }
    }
}
