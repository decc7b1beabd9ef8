/*
 * Edits message templates on a list-and-form page, loading the list from MessageTemplatesHelper
 * when the page loads and after each save or delete. _current holds the template being edited,
 * either a selected list item or a new unsaved one. Bind copies it into the form, and Save copies
 * the form back before inserting or updating it. An empty idx marks a template not yet stored,
 * which selects insert over update and blocks delete.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Crm
{
    /// <summary>
    /// Interaction logic for MessageTemplatesPage.xaml
    /// </summary>
    public partial class MessageTemplatesPage : Page
    {
        /// <summary>
        /// Null until New is clicked or an item is selected; a delete sets it back to null and also
        /// disables the edit pane.
        /// </summary>
        private MessageTemplateModel _current;
        public MessageTemplatesPage()
        {
            InitializeComponent();
            cboChannel.ItemsSource = MessageTemplateModel.Channels;
            Loaded += async (_, __) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try { lstTemplates.ItemsSource = await MessageTemplatesHelper.GetAllAsync(); }
            catch (Exception ex) { MessageBox1.ShowE(ex.Message, "Templates"); }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            _current = new MessageTemplateModel { Name = "New template", Channel = "WhatsApp" };
            Bind(_current); EditPane.IsEnabled = true;
            // Clearing the selection raises List_SelectionChanged, but with no selected item that
            // handler leaves _current on the new template.
            lstTemplates.SelectedItem = null;
            txtName.Focus();
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstTemplates.SelectedItem is MessageTemplateModel m) { _current = m; Bind(m); EditPane.IsEnabled = true; }
        }

        private void Bind(MessageTemplateModel m)
        {
            txtName.Text = m.Name;
            // A template with no channel shows WhatsApp, the same default that New and Save use.
            cboChannel.SelectedItem = string.IsNullOrEmpty(m.Channel) ? "WhatsApp" : m.Channel;
            txtSubject.Text = m.Subject;
            txtBody.Text = m.Body;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            if (string.IsNullOrWhiteSpace(txtName.Text)) { MessageBox1.ShowE("Name is required.", "Templates"); return; }
            // A selected list item is edited in place, so its fields change even if the store call
            // then fails.
            _current.Name = txtName.Text.Trim();
            _current.Channel = cboChannel.SelectedItem as string ?? "WhatsApp";
            _current.Subject = txtSubject.Text ?? "";
            _current.Body = txtBody.Text ?? "";
            try
            {
                if (string.IsNullOrEmpty(_current.idx)) await MessageTemplatesHelper.InsertAsync(_current);
                else await MessageTemplatesHelper.UpdateAsync(_current);
                await LoadAsync();
                MessageBox1.ShowI("Saved.", "Templates");
            }
            catch (Exception ex) { MessageBox1.ShowE(ex.Message, "Templates"); }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing for a template that has no idx, since it was never stored.
            if (_current == null || string.IsNullOrEmpty(_current.idx)) return;
            try { await MessageTemplatesHelper.DeleteAsync(_current.idx); _current = null; EditPane.IsEnabled = false; await LoadAsync(); }
            catch (Exception ex) { MessageBox1.ShowE(ex.Message, "Templates"); }
        }
    }
}
