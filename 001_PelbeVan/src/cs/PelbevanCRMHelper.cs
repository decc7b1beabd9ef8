/*
 * Implements IPelbevanCRMHelper by opening the CRM and HRM setup windows as modal dialogs. Some
 * are opened directly with ShowDialog, others through CustomDialog on the MessageBox2 service.
 * Each call builds a fresh window, and the lead-based calls pass the given LeadsModel, or its
 * Source, into the window's constructor.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.CRM;
using PelbeVan.HRM;






namespace PelbeVan.cs
{
    public class PelbevanCRMHelper : IPelbevanCRMHelper
    {



        public void OpenStaff_DocumentType()
        {
            Staff_DocumentType _Staff_DocumentType = new Staff_DocumentType();
            _Staff_DocumentType.ShowDialog();
        }
        public void OpenAttributeView(string id)
        {
            AttributeView _AttributeView = new AttributeView(id);
            _AttributeView.ShowDialog();
        }
        public void OpenLeadStatusAdd(LeadsModel leads)
        {
            LeadStatusAdd _consists = new LeadStatusAdd(leads);
            _consists.ShowDialog();
        }
        public void OpenleadsReultAdd()
        {
            
            MessageBox2.GetService().CustomDialog(new LeadsResultAdd(), null);
        }

        public void OpenAddLeadSource(LeadsModel leads)
        {
            MessageBox2.GetService().CustomDialog(new AddLeadSource(leads.Source), null);
        }
        public void OpenCountryAdd()
        {
            CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
            // The new CancellationTokenSource goes only to the window and is not kept here, so
            // nothing in this class can cancel through it.
            MessageBox2.GetService().CustomDialog(new LeadsStateAdd(_cancellationTokenSource), null);
        }



    }
}
