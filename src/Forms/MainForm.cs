/*
 * Reads one CYREVIA file with CYREVIAParser, checks each prescription and then the whole file with
 * CYREVIAValidator on a worker thread, and shows the file summary, the file messages and a
 * prescription grid. Each grid row carries its Prescription in Tag, and ShowSelectedPrescription
 * reads it back to fill the error list and the product lines. The export menu items stay disabled
 * until a file has been shown, and they then write the current _prescriptions through
 * ExportServiceSimple. On first show the form loads the local product database, then the startup
 * file, then checks for a newer database and a viewer update, refreshing the status bars after
 * each step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanmeLor.Models;
using LanmeLor.Services;
using LanmeLor.UI;

namespace LanmeLor.Forms
{
    /// <summary>
    /// Main window: reads, checks and shows one CYREVIA file, exports it, and keeps the product
    /// database and the viewer itself up to date.
    /// </summary>
    public class MainForm : Form
    {
        private readonly CYREVIAValidator _validator = new CYREVIAValidator();
        private readonly ExportServiceSimple _exportService = new ExportServiceSimple();
        /// <summary>
        /// Used for the product-name column, the database status bar and the update dialog. Dispose
        /// disposes it together with the form.
        /// </summary>
        private readonly ProductDatabaseService _productDatabase = new ProductDatabaseService();
        /// <summary>
        /// Null when the viewer was started without an argument. OnShown reads it once, after the
        /// local product database has loaded.
        /// </summary>
        private readonly string? _startupFilePath;

        /// <summary>
        /// Replaced only after a file has parsed and validated without an exception. A failed load
        /// therefore leaves the previous file's rows and exports in place.
        /// </summary>
        private List<Prescription> _prescriptions = new List<Prescription>();

        /// <summary>
        /// Both export items start disabled and only ShowFile enables them, so export is offered
        /// only once a file is on screen.
        /// </summary>
        private ToolStripMenuItem exportCsvMenuItem = null!;
        private ToolStripMenuItem exportJsonMenuItem = null!;
        private Label summaryLabel = null!;
        private ListBox fileMessagesList = null!;
        private DataGridView prescriptionsGrid = null!;
        private ListBox validationList = null!;
        private DataGridView productLinesGrid = null!;
        private ToolStripStatusLabel fileStatusLabel = null!;
        private ToolStripStatusLabel databaseStatusLabel = null!;
        private ToolStripStatusLabel updateStatusLabel = null!;

        /// <summary>
        /// The constructor only stores the path. Loading waits for OnShown, so the window is
        /// visible and the product database is ready before a file is read.
        /// </summary>
        public MainForm(string? filePath = null)
        {
            _startupFilePath = filePath;
            InitializeComponent();
        }

        /// <summary>
        /// The prescription grid spans both columns of the top row, which takes 55% of the height.
        /// The bottom row splits 40/60 between the selected prescription's messages and its product
        /// lines.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Form
            this.Text = "CYREVIA Viewer";
            this.Size = new Size(1100, 750);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Theme.Surface;
            this.ForeColor = Theme.Text;
            this.Font = Theme.Body;

            // Menu
            var menu = new MenuStrip();
            var fileMenu = new ToolStripMenuItem("Bestand");
            var openMenuItem = new ToolStripMenuItem("Openen...", null, OpenMenuItem_Click);
            exportCsvMenuItem = new ToolStripMenuItem("Exporteren naar CSV...", null, ExportCsvMenuItem_Click) { Enabled = false };
            exportJsonMenuItem = new ToolStripMenuItem("Exporteren naar JSON...", null, ExportJsonMenuItem_Click) { Enabled = false };
            fileMenu.DropDownItems.AddRange(new ToolStripItem[] { openMenuItem, exportCsvMenuItem, exportJsonMenuItem });
            var databaseMenu = new ToolStripMenuItem("Productdatabank");
            databaseMenu.DropDownItems.Add(new ToolStripMenuItem("Bijwerken...", null, UpdateDatabaseMenuItem_Click));
            menu.Items.AddRange(new ToolStripItem[] { fileMenu, databaseMenu });

            // File summary and file messages
            summaryLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(8, 6, 8, 0),
                Font = Theme.BodySemibold,
                Text = "Geen bestand geopend. Kies Bestand > Openen..."
            };
            fileMessagesList = new ListBox { Dock = DockStyle.Top, Height = 90, BorderStyle = BorderStyle.FixedSingle };

            // Prescriptions, and below them the selected prescription's messages and product lines
            prescriptionsGrid = CreateGrid("Voorschrift", "Patiënt", "Afleverdatum", "Bedrag", "Remgeld", "Pillen", "Status");
            prescriptionsGrid.SelectionChanged += (s, e) => ShowSelectedPrescription();
            validationList = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
            productLinesGrid = CreateGrid("CNK", "Product", "Aantal", "Publieksprijs", "Remgeld");

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            layout.Controls.Add(prescriptionsGrid, 0, 0);
            layout.SetColumnSpan(prescriptionsGrid, 2);
            layout.Controls.Add(validationList, 0, 1);
            layout.Controls.Add(productLinesGrid, 1, 1);

            // Status bars: the file and the viewer's version on the upper one, the product
            // database below it
            var fileStatusStrip = new StatusStrip { SizingGrip = false };
            fileStatusLabel = new ToolStripStatusLabel("Klaar") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            updateStatusLabel = new ToolStripStatusLabel($"Viewer {UpdateService.CurrentVersion}");
            fileStatusStrip.Items.AddRange(new ToolStripItem[] { fileStatusLabel, updateStatusLabel });
            var databaseStatusStrip = new StatusStrip();
            databaseStatusLabel = new ToolStripStatusLabel("Productdatabank laden...");
            databaseStatusStrip.Items.Add(databaseStatusLabel);

            // Add controls: the filled area first, so the docked bars around it keep their place
            this.Controls.Add(layout);
            this.Controls.Add(fileMessagesList);
            this.Controls.Add(summaryLabel);
            this.Controls.Add(menu);
            this.Controls.Add(fileStatusStrip);
            this.Controls.Add(databaseStatusStrip);
            this.MainMenuStrip = menu;

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Makes a read-only grid with single full-row selection, so CurrentRow always identifies
        /// one prescription.
        /// </summary>
        private static DataGridView CreateGrid(params string[] headers)
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Theme.Surface,
                GridColor = Theme.BorderStrong
            };
            // Columns follow the argument order, and ShowFile and ShowSelectedPrescription add
            // their row values by position in this same order.
            foreach (var header in headers)
            {
                grid.Columns.Add(header, header);
            }
            return grid;
        }

        /// <summary>
        /// The startup file is loaded before the remote database and viewer checks, so it appears
        /// without waiting for them.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // The local product database first, so product names are there for the first file.
            await _productDatabase.LoadExistingDatabaseAsync();
            ShowDatabaseStatus();

            if (_startupFilePath != null)
            {
                await LoadFileAsync(_startupFilePath);
            }

            // The status bar is refreshed again after the check so that its suffix shows the new
            // State, either UpdateAvailable or CheckFailed.
            await _productDatabase.CheckForNewVersionAsync();
            ShowDatabaseStatus();

            var updateState = await UpdateService.CheckAsync();
            ShowUpdateStatus();
            // Only the UpdateAvailable state leads to the prompt, with this form as its owner.
            // ShowUpdateStatus has already put the state on the status bar.
            if (updateState == UpdateService.UpdateState.UpdateAvailable)
            {
                await UpdateService.PromptAndApplyAsync(this);
            }
        }

        // ----- File ------------------------------------------------------------------------

        private async void OpenMenuItem_Click(object? sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "CYREVIA-bestand openen",
                Filter = "Alle bestanden (*.*)|*.*"
            };
            // On Cancel nothing changes, and the file already shown stays on screen.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                await LoadFileAsync(dialog.FileName);
            }
        }

        /// <summary>
        /// Each load uses a new parser, so FileInfo describes only this file. Any exception from
        /// parsing or validation ends in the catch, and the summary, grid and export keep the
        /// previous file.
        /// </summary>
        private async Task LoadFileAsync(string filePath)
        {
            var parser = new CYREVIAParser();
            // The Progress object is created on the UI thread, so it posts each report back to
            // that thread. This lets the callback set the label while the parser runs.
            var progress = new Progress<ParseProgress>(p =>
                fileStatusLabel.Text = $"Lezen... {p.Percentage}% ({p.LineNumber:N0} regels, {p.PrescriptionsFound:N0} voorschriften)");
            fileStatusLabel.Text = $"Lezen van {Path.GetFileName(filePath)}...";

            try
            {
                var prescriptions = await parser.ParseFileAsync(filePath, progress);
                var fileInfo = parser.FileInfo;
                // Validation runs on the thread pool. Every prescription is checked at the file's
                // ProtocolVersionNumber first, and then ValidateFile runs over the whole list.
                await Task.Run(() =>
                {
                    foreach (var prescription in prescriptions)
                    {
                        _validator.ValidatePrescription(prescription, fileInfo.ProtocolVersionNumber);
                    }
                    _validator.ValidateFile(fileInfo, prescriptions);
                });

                // This runs after the await, back on the UI thread, and only when parsing and
                // validation both succeeded.
                _prescriptions = prescriptions;
                ShowFile(fileInfo);
            }
            catch (Exception ex)
            {
                fileStatusLabel.Text = "Het bestand kon niet gelezen worden.";
                MessageBox.Show(this, $"Het bestand kon niet gelezen worden:\n{ex.Message}", "Bestand openen",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The footer totals are shown as record T states them, not recomputed from the
        /// prescriptions. For example, a net amount of "00002150" in cents shows as 21,50 € under
        /// nl-BE.
        /// </summary>
        private void ShowFile(CYREVIAFileInfo fileInfo)
        {
            summaryLabel.Text =
                $"{fileInfo.FileName}   CYREVIA-nummer: {fileInfo.CYREVIANumber}   Periode: {fileInfo.FormattedPeriod}   " +
                $"Protocol: {fileInfo.ProtocolVersion}   {(fileInfo.IsTUHFile ? "TUH-bestand (TPE)" : "Traditioneel bestand")}\n" +
                $"Record T: {fileInfo.TotalLinesFromFooter:N0} lijnen, netto {fileInfo.TotalAmountFromFooter:N2} €";

            // BeginUpdate and EndUpdate hold back redrawing while the list is cleared and filled
            // again.
            fileMessagesList.BeginUpdate();
            fileMessagesList.Items.Clear();
            foreach (var message in fileInfo.Messages)
            {
                fileMessagesList.Items.Add(message.ToString());
            }
            fileMessagesList.EndUpdate();

            prescriptionsGrid.Rows.Clear();
            foreach (var p in _prescriptions)
            {
                // A DeliveryDate of DateTime.MinValue shows as an empty cell instead of
                // 01/01/0001. Rows.Add returns the new row's index, which is used to attach the
                // Prescription as the row's Tag.
                int index = prescriptionsGrid.Rows.Add(
                    p.PrescriptionNumberDisplay,
                    p.PatientName,
                    p.DeliveryDate == DateTime.MinValue ? string.Empty : p.DeliveryDate.ToString("dd/MM/yyyy"),
                    p.TotalAmount.ToString("N2"),
                    p.TotalTicketModerator.ToString("N2"),
                    p.PillenCountDisplay,
                    p.Status);
                prescriptionsGrid.Rows[index].Tag = p;
            }
            // This refreshes the bottom panes for whichever row is current after the refill. When
            // there are no rows, they stay empty.
            ShowSelectedPrescription();

            exportCsvMenuItem.Enabled = true;
            exportJsonMenuItem.Enabled = true;
            // Errors and warnings are counted separately, so a prescription that has both is
            // counted in each figure.
            fileStatusLabel.Text = $"{fileInfo.FileName}: {_prescriptions.Count:N0} voorschriften, " +
                $"{_prescriptions.Count(p => p.HasErrors):N0} met fouten, {_prescriptions.Count(p => p.HasWarnings):N0} met waarschuwingen";
        }

        /// <summary>
        /// Both panes are cleared first, so a missing current row leaves them empty. Errors are
        /// listed before warnings, each with its line number. Product names are looked up by
        /// INAMICode in the product database on every call, which is why a database update
        /// refreshes them by calling this method.
        /// </summary>
        private void ShowSelectedPrescription()
        {
            validationList.Items.Clear();
            productLinesGrid.Rows.Clear();
            // This covers both a null CurrentRow and a row whose Tag is not a Prescription.
            if (prescriptionsGrid.CurrentRow?.Tag is not Prescription prescription)
            {
                return;
            }

            foreach (var error in prescription.ValidationErrors)
            {
                validationList.Items.Add($"❌ Regel {error.LineNumber}: {error.Message}");
            }
            foreach (var warning in prescription.ValidationWarnings)
            {
                validationList.Items.Add($"⚠️ Regel {warning.LineNumber}: {warning.Message}");
            }

            // The "0.##" format drops trailing zeros: a quantity of 2 shows as "2" and 1.5 shows
            // as "1,5" under nl-BE.
            foreach (var line in prescription.Specialties)
            {
                productLinesGrid.Rows.Add(
                    line.INAMICode,
                    _productDatabase.GetProductDescription(line.INAMICode),
                    line.Quantity.ToString("0.##"),
                    line.PublicPrice.ToString("N2"),
                    line.TicketModerator.ToString("N2"));
            }
        }

        // ----- Export ----------------------------------------------------------------------

        private async void ExportCsvMenuItem_Click(object? sender, EventArgs e)
            => await ExportAsync("CSV-bestanden (*.csv)|*.csv", ".csv", _exportService.ExportToCsvAsync);

        private async void ExportJsonMenuItem_Click(object? sender, EventArgs e)
            => await ExportAsync("JSON-bestanden (*.json)|*.json", ".json", _exportService.ExportToJsonAsync);

        /// <summary>
        /// Shared by both export items, which pass their own dialog filter, default extension and
        /// writer. The writer receives the current list and the chosen path. Cancel returns without
        /// writing, and a failure shows a message box while the status line keeps its previous
        /// text.
        /// </summary>
        private async Task ExportAsync(string filter, string extension, Func<List<Prescription>, string, Task> export)
        {
            using var dialog = new SaveFileDialog { Title = "Exporteren", Filter = filter, DefaultExt = extension };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                // The list is exported as last loaded, including the validation results that were
                // added to each prescription.
                await export(_prescriptions, dialog.FileName);
                fileStatusLabel.Text = $"{_prescriptions.Count:N0} voorschriften geëxporteerd naar {dialog.FileName}";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Exporteren is mislukt:\n{ex.Message}", "Exporteren",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ----- Product database ------------------------------------------------------------

        private void UpdateDatabaseMenuItem_Click(object? sender, EventArgs e)
        {
            // The download starts in the dialog's Shown handler, so it begins once the modal
            // dialog is visible and its CancellationToken can be used. Download progress arrives
            // through the Progress object, and install progress through the service's
            // ProgressChanged event. After the dialog closes, the status bar and the product names
            // of the current prescription are refreshed.
            using var dialog = new DownloadProgressForm();
            // The delegate is kept in a variable so that the same instance can be removed after
            // ShowDialog returns.
            EventHandler<ProgressEventArgs> onProgressChanged = (s, args) =>
                dialog.UpdateProgress(args.Percentage, "Productdatabank installeren", args.Status);
            dialog.Shown += async (s, args) =>
            {
                try
                {
                    // A false result is reported as the database already being up to date.
                    bool installed = await _productDatabase.DownloadLatestProductFileAsync(
                        new Progress<DownloadProgress>(dialog.UpdateProgress), dialog.CancellationToken);
                    dialog.SetCompleted(installed
                        ? $"{_productDatabase.ProductCount:N0} producten geïnstalleerd (versie {_productDatabase.Version})."
                        : $"De productdatabank is al up-to-date (versie {_productDatabase.Version}).");
                }
                catch (OperationCanceledException)
                {
                    // The dialog shows its own cancel message.
                }
                catch (Exception ex)
                {
                    // Failures other than cancellation are shown inside the dialog, not in a
                    // separate message box.
                    dialog.SetError(ex.Message);
                }
            };

            // The handler is attached only while the dialog is open. Removing it afterwards stops
            // later progress events from reaching a closed dialog.
            _productDatabase.ProgressChanged += onProgressChanged;
            dialog.ShowDialog(this);
            _productDatabase.ProgressChanged -= onProgressChanged;

            ShowDatabaseStatus();
            ShowSelectedPrescription();
        }

        /// <summary>
        /// Describes the loaded database, or says it is not loaded, and then adds a suffix that
        /// depends on the remote State. For CheckFailed only the first line of LastCheckError is
        /// shown, so "a\nb" shows as "a". A null error leaves the text after the colon empty.
        /// </summary>
        private void ShowDatabaseStatus()
        {
            string text = _productDatabase.IsDatabaseLoaded
                ? $"Productdatabank: {_productDatabase.ProductCount:N0} producten (versie {_productDatabase.Version})"
                : "Productdatabank: niet geladen";
            text += _productDatabase.State switch
            {
                ProductDatabaseService.RemoteState.UpdateAvailable =>
                    $", nieuwe versie {_productDatabase.AvailableVersion} beschikbaar (Productdatabank > Bijwerken...)",
                ProductDatabaseService.RemoteState.CheckFailed =>
                    $", controle mislukt: {_productDatabase.LastCheckError?.Split('\n')[0]}",
                _ => string.Empty
            };
            databaseStatusLabel.Text = text;
        }

        // ----- Self-update -----------------------------------------------------------------

        private void ShowUpdateStatus()
        {
            // Any state not listed here, such as a check that has not run yet, shows as "nog niet
            // gecontroleerd".
            updateStatusLabel.Text = $"Viewer {UpdateService.CurrentVersion}: " + UpdateService.State switch
            {
                UpdateService.UpdateState.NotInstalled => "geen geïnstalleerde versie, updates niet beschikbaar",
                UpdateService.UpdateState.UpToDate => "up-to-date",
                UpdateService.UpdateState.UpdateAvailable => $"versie {UpdateService.AvailableVersion} beschikbaar",
                UpdateService.UpdateState.CheckFailed => $"controle op updates mislukt: {UpdateService.LastError}",
                _ => "nog niet gecontroleerd"
            };
        }

        /// <summary>
        /// The product database service is disposed only on an explicit Dispose, when disposing is
        /// true, and not on the finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _productDatabase.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
