using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.Metrics;

namespace ZendeRix.Models
{
    /// <summary>
    /// Represents a financial transaction model with properties for date, amount, account details, and more.
    /// Implements change notification for data binding and supports resetting its values.
    /// </summary>
    public partial class AcctransactionModel : ObservableObject, IDisposable
    {
        string _id = string.Empty;
        public string id
		{
			get { return _id; }
			// The equality guard skips notification when the value is unchanged. Every
			// hand-written setter here follows this pattern.
			set { if (_id == value) return; _id = value; OnPropertyChanged(nameof(id)); }
		}
		/// <summary>
		/// Gets or sets the date of the financial transaction.
		/// </summary>
		[ObservableProperty]
		DateTime date = DateTime.Now;

        /// <summary>
        /// Gets or sets the reference identifier for the financial transaction.
        /// </summary>
        [ObservableProperty]
        string _reference = string.Empty;

        /// <summary>
        /// Gets or sets the name of the source account in the transaction.
        /// </summary>
        [ObservableProperty]
        string _fromAccountname = string.Empty;

        /// <summary>
        /// Gets or sets the name of the destination account in the transaction.
        /// </summary>
        [ObservableProperty]
        string _toAccountname = string.Empty;

        /// <summary>
        /// Gets or sets the amount to be debited (credited out) in the transaction.
        /// </summary>
        [ObservableProperty]
        string _accountCr = string.Empty;

        /// <summary>
        /// Gets or sets the amount to be credited (debited in) in the transaction.
        /// </summary>
        [ObservableProperty]
        string _accountDr = string.Empty;

        /// <summary>
        /// Gets or sets the particular details or description of the transaction.
        /// </summary>
        [ObservableProperty]
        string _particular = string.Empty;

        /// <summary>
        /// Gets or sets the type of the transaction (e.g., debit, credit).
        /// </summary>
        [ObservableProperty]
        string _type = string.Empty;

        /// <summary>
        /// Gets or sets the amount involved in the transaction.
        /// </summary>
        [ObservableProperty] double _amount;

        /// <summary>
        /// Gets or sets the previous amount involved in the transaction (for memory when update).
        /// </summary>
        [ObservableProperty] double _prevAmount;

        double _payto;

        /// <summary>
        /// Gets or sets the cheque's paying amount toward account transaction.
        /// </summary>
        public double payto
        {
            get { return _payto; }
            // Doubles are compared exactly, so any difference at all raises a notification.
            set { if (_payto == value) return; _payto = value; OnPropertyChanged(nameof(payto)); }
        }

        string _payefrom = string.Empty;
        /// <summary>
        /// Gets or sets the cheque's paying from account name.
        /// </summary>
        public string payefrom
        {
            get { return _payefrom; }
            set { if (_payefrom == value) return; _payefrom = value; OnPropertyChanged(nameof(payefrom)); }
        }

        string _ref = string.Empty;
        /// <summary>
        /// Gets or sets the reference number of the cheque from transaction.
        /// </summary>
        public string refnumber
        {
            get { return _ref; }
            set { if (_ref == value) return; _ref = value; OnPropertyChanged(nameof(refnumber)); }
        }

        string _location = string.Empty;
        /// <summary>
        /// Gets or sets the cheque's location from where it was issued.
        /// </summary>
        public string location
        { get { return _location; }
            set { if (_location == value) return; _location = value; OnPropertyChanged(nameof(location)); } }

        string _ccc = string.Empty;
		/// <summary>
		/// Gets or sets the mode of the transaction (e.g., Cheque, Cash, UPI...).
		/// </summary>
		public string ccc
		{
			get { return _ccc; }
			set
			{
				if (_ccc == value) return; _ccc = value; OnPropertyChanged(nameof(ccc));
				// The match ignores case and accepts only these two modes. Any other value,
				// including empty, hides the cheque details.
				if (_ccc.ToLower() == "cheque" || _ccc.ToLower() == "cheque payment")
				{ ShowCheckDetails = true; }
				else
				{ ShowCheckDetails = false; }
				OnPropertyChanged(nameof(ShowCheckDetails));
			}
		}

		DateTime? _chqdate;
        /// <summary>
        /// Gets or sets the cheque's date.
        /// </summary>
        public DateTime? chqdate
        {
            get
            {
                return _chqdate;
            }
            set
            {
                // Nullable comparison treats two nulls as equal, so setting null over null raises
                // no notification.
                if (_chqdate != value) { _chqdate = value; OnPropertyChanged(nameof(chqdate)); }
            }
        }
        /// <summary>
        /// Gets or sets whether to show cheque details.
        /// </summary>
        [ObservableProperty]
        bool _showCheckDetails;

        string _PelbevanRef = string.Empty;
        /// <summary>
        /// Gets or sets a reference for pelbevan.
        /// </summary>
        public string PelbevanRef
        {
            get { return _PelbevanRef; }
            set { if (_PelbevanRef == value) return; _PelbevanRef = value; OnPropertyChanged(nameof(PelbevanRef)); }
        }

        string _perfix = string.Empty;
        /// <summary>
        /// Gets or sets a prefix/voucher number for pelbevan's transaction.
        /// </summary>
        public string perfix
        {
            get { return _perfix; }
            set { if (_perfix == value) return; _perfix = value; OnPropertyChanged(nameof(perfix)); }
        }

        string _entryno = string.Empty;
        /// <summary>
        /// Gets or sets pelbevan's transaction entry number.
        /// </summary>
        public string entryno
        {
            get { return _entryno; }
            set { if (_entryno == value) return; _entryno = value; OnPropertyChanged(nameof(entryno)); }
        }

        /// <summary>
        /// The payee, reconciliation and edit-tracking members are not written to JSON. After
        /// deserializing they hold their defaults.
        /// </summary>
        string _payeeID = string.Empty;
        /// <summary>
        /// Gets or sets the payee's id.
        /// </summary>
        [JsonIgnore]
        public string payeeID
        {
            get { return _payeeID; }
            set { if (_payeeID == value) return; _payeeID = value; OnPropertyChanged(nameof(payeeID)); }
        }

        string _payename = string.Empty;
        /// <summary>
        /// Gets or sets the payee's name.
        /// </summary>
        [JsonIgnore]
        public string payename
        {
            get { return _payename; }
            set { if (_payename == value) return; _payename = value; OnPropertyChanged(nameof(payename)); }
        }

        PayeeDetails _payeedet;
        /// <summary>
        /// Gets or sets the payee's details.
        /// </summary>
        [JsonIgnore]
        public PayeeDetails PayeeDetails
        {
            // Created on first read, so callers and Dispose never see null.
            get { return _payeedet ??= new PayeeDetails(); }
            set { if (_payeedet == value) return; _payeedet =value; OnPropertyChanged(nameof(PayeeDetails)); }
        }

        string _recAcc = string.Empty;
        /// <summary>
        /// Gets or sets the reconciled status of the account transaction.
        /// </summary>
        [JsonIgnore]
        public string recAcc
        {
            get { return _recAcc; }
            set { if (_recAcc == value) return; _recAcc = value; OnPropertyChanged(nameof(recAcc)); }
        }

        string _editid = string.Empty;
        /// <summary>
        /// Track this mastermodel's id to edit
        /// </summary>
        [JsonIgnore]
        public string editid
        {
            get { return _editid; }
            set { if (_editid == value) return; _editid = value; OnPropertyChanged(nameof(editid)); }
        }

		[JsonIgnore]
		public ObservableCollection<Costcentre> CostCenterList
		{
			get
			{
				// A new collection is built on every read, so items added to the returned list are
				// lost on the next read.
				var costCentres  = PelbevanPref._CostCentreList.Data;
				ObservableCollection<Costcentre> nCenters = new ObservableCollection<Costcentre>();
				// The leading blank entry lets the user pick no cost centre. With no cost centres
				// loaded, the list holds only this entry.
				nCenters.Add(new Costcentre { idx = "", CostCent = "" });
				foreach (var item in costCentres)
				{
				nCenters.Add(item);
				}
				return nCenters;
            }
		}

        bool _DiscVisBool = true;
        /// <summary>
        /// Gets or sets whether the discard button needs to be visible in parent form.
        /// </summary>
        [JsonIgnore] public bool DiscVisBool
        {
            get { return _DiscVisBool; }
            set { if (_DiscVisBool == value) return; _DiscVisBool = value; OnPropertyChanged(nameof(DiscVisBool)); }
        }

        [ObservableProperty]
		bool _costcenterbool = PelbevanPref._orgRules.costCenter;

  		/// <summary>
  		/// The default is taken from the settings when the instance is created.
  		/// </summary>
  		bool _closewindow = SettingsModel._PelbevanSet.RecCloseWindowCheck;
  		/// <summary>
  		/// Closes the current window when true.
  		/// </summary>
  		[JsonIgnore] public bool closewindow
  		{
  			get { return _closewindow; }
  			set { if (_closewindow == value) return; _closewindow = value; OnPropertyChanged(nameof(closewindow)); }
  		}

        /// <summary>
        /// The default is taken from the settings when the instance is created, like closewindow.
        /// </summary>
        bool _whatsappsend = SettingsModel._PelbevanSet.RecWhatsappsendCheck;
        /// <summary>
        /// Sends automatic whatsapp message on transaction.
        /// </summary>
        [JsonIgnore] public bool whatsappsend
        {
            get { return _whatsappsend; }
            set { if (_whatsappsend == value) return; _whatsappsend = value; OnPropertyChanged(nameof(whatsappsend)); }
        }
        /// <summary>
        /// Gets or sets more details of the transaction.
        /// </summary>
        AccTransMoreDetails _moredetails;
        public AccTransMoreDetails moredetails
        {
            // Created on first read. ShallowCopy and Dispose rely on this never being null.
            get { return _moredetails ??= new AccTransMoreDetails(); }
            set { if (_moredetails == value) return; _moredetails = value; OnPropertyChanged(nameof(moredetails)); }
        }

        /// <summary>
        /// Creates a shallow copy of the current instance.
        /// </summary>
        /// <returns>A new AcctransactionModel instance that is a shallow copy of the current instance.</returns>
        public AcctransactionModel ShallowCopy() 
        { 
            // MemberwiseClone copies every field, so the copy shares PayeeDetails with this
            // instance and keeps this instance's PropertyChanged subscribers. Strings are
            // immutable, so sharing them is harmless.
            var sp =  (AcctransactionModel)    this.MemberwiseClone();
            // Only the more-details object gets its own copy, so edits to it on the copy do not
            // reach this instance.
            sp.moredetails = moredetails.ShallowCopy();
            return sp;
        }

        /// <summary>
        /// This is a plain property and raises no change notification, so bound views do not
        /// refresh when it changes.
        /// </summary>
        public double orgAmount { get; set; }

        /// <summary>
        /// Resets the object to its initial state.
        /// </summary>
        public void Dispose()
        {
            // This resets the fields for the next entry and leaves the instance usable. The id,
            // both account names, PrevAmount, recAcc, orgAmount and the option flags keep their
            // values.
            editid = string.Empty;
            Date = DateTime.Now;
            Reference = string.Empty;
            AccountCr = string.Empty;
            AccountDr = string.Empty;
            Particular = string.Empty;
            Type = string.Empty;
            Amount = 0;
            refnumber = string.Empty;
            location = string.Empty;
            // Clearing the mode also hides the cheque details through the ccc setter.
            ccc = string.Empty;
            // The cheque date is reset to now, not to null, even though it is nullable.
            chqdate = DateTime.Now;
            PelbevanRef = string.Empty;
            perfix = string.Empty;
            entryno = string.Empty;
            payename = string.Empty;
            payto = 0;
            payeeID = string.Empty;
            payefrom = string.Empty;
            // The getter creates the details object when it is missing, so this call never meets
            // null.
            moredetails.Dispose();
            // PayeeDetails is also created on first read, so it is never null here.
            PayeeDetails.Dispose();
        }
    }

}
