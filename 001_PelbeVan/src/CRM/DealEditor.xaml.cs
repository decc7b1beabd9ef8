/*
 * Dialog that edits one DealModel and saves it through DealsHelper. The constructor picks new or
 * edit mode, PopulateUi fills the controls once the window has loaded, and TryReadUi writes the
 * controls back into the same model before Save inserts or updates it. Save and Delete both close
 * with DialogResult true, so the caller can reload, and Cancel closes with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.CRM
{
    /// <summary>
    /// New / edit deal dialog. Pass null to create a new one or an existing
    /// DealModel to edit.
    /// </summary>
    public partial class DealEditor : Wpf.Ui.Controls.FluentWindow
    {
        private readonly DealModel _model;
        private readonly bool _isNew;

        public DealEditor() : this(null) { }

        public DealEditor(DealModel existing)
        {
            InitializeComponent();
            _isNew = existing == null;
            // A new deal starts at stage Prospect, probability 25 and an expected close 30 days
            // from today.
            _model = existing ?? new DealModel()
            {
                Stage = "Prospect",
                Probability = 25,
                ExpectedCloseAt = DateTime.Today.AddDays(30),
            };
            // Controls are filled on Loaded, after InitializeComponent has created them.
            Loaded += (_, __) => PopulateUi();
        }

        private void PopulateUi()
        {
            titleLabel.Text = _isNew ? "New Deal" : "Edit Deal #" + _model.idx;
            cboStage.ItemsSource = DealModel.Stages;
            cboStage.SelectedItem = _model.Stage;
            txtTitle.Text = _model.Title;
            txtContact.Text = _model.ContactName;
            // A value of zero or below shows an empty box. Positive values use invariant general
            // format, so 1250.5 shows as 1250.5 whatever the user's culture.
            txtValue.Text = _model.Value > 0 ? _model.Value.ToString("G", System.Globalization.CultureInfo.InvariantCulture) : "";
            txtProb.Text = _model.Probability.ToString();
            dpClose.SelectedDate = _model.ExpectedCloseAt;
            txtLeadId.Text = _model.LeadId;
            txtAssigned.Text = _model.AssignedStaffId;
            txtNote.Text = _model.Note;
            btnDelete.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
            txtTitle.Focus();
        }

        /// <summary>
        /// Only the title is validated; every other field falls back to a default instead of
        /// failing. Fields are written straight into _model, so an existing deal passed in keeps
        /// these edits even if the save then fails.
        /// </summary>
        private bool TryReadUi(out string error)
        {
            error = "";
            if (string.IsNullOrWhiteSpace(txtTitle.Text))
            {
                error = "Title is required.";
                return false;
            }
            _model.Title = txtTitle.Text.Trim();
            _model.ContactName = (txtContact.Text ?? "").Trim();
            // No stage selected means Prospect.
            _model.Stage = (cboStage.SelectedItem as string) ?? "Prospect";
            _model.ExpectedCloseAt = dpClose.SelectedDate;
            _model.LeadId = (txtLeadId.Text ?? "").Trim();
            _model.AssignedStaffId = (txtAssigned.Text ?? "").Trim();
            _model.Note = (txtNote.Text ?? "").Trim();

            double v;
            // Commas are stripped before the invariant parse, so "1,250.50" reads as 1250.5. Any
            // text that still fails to parse stores 0.
            _model.Value = double.TryParse((txtValue.Text ?? "").Replace(",", "").Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;

            int p;
            // An unparseable probability stores 0, and any parsed integer is stored as is, with no
            // range applied.
            _model.Probability = int.TryParse((txtProb.Text ?? "").Trim(), out p) ? p : 0;

            return true;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadUi(out string err))
            {
                MessageBox1.ShowE(err, "Deal", 2);
                return;
            }
            try
            {
                btnSave.IsEnabled = false;
                if (_isNew) await DealsHelper.InsertAsync(_model);
                else        await DealsHelper.UpdateAsync(_model);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "Deal", 2);
            }
            finally
            {
                // Also runs after Close, and re-enables the button after a failure so the user can
                // retry.
                btnSave.IsEnabled = true;
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Unsaved deals, or ones without an idx, cannot be deleted, so the button does nothing
            // for them.
            if (_isNew || string.IsNullOrEmpty(_model.idx)) return;
            try
            {
                await DealsHelper.DeleteAsync(_model.idx);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "Deal", 2);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
