/*
 * Data-holding classes whose string properties default to empty strings and whose collections
 * default to empty instances, so a new object never has null strings or collections. Several
 * classes offer ShallowCopy through MemberwiseClone. Their Dispose methods empty the held
 * collection in place and release nothing else.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace ZendeRix.Models;

public class CustomerPrintModel
{
    public string SLNO { get; set; } = "";
    public string OPENING_DATE { get; set; } = "";
    public string CUSTOMER_NAME { get; set; } = "";
    public string CUSTOMER_NUMBER { get; set; } = "";
    public string PLACE { get; set; } = "";
    public string STATE { get; set; } = "";
    public string COUNTRY { get; set; } = "";
    public string GSTIN { get; set; } = "";
    public double OPENING_AMOUNT { get; set; }
    public string TAGS { get; set; } = "";
    public string MEMBER_NAME { get; set; } = "";
    public string MEMBER_DOB { get; set; } = "";
    public int MEMBER_AGE { get; set; }
    public CustomerPrintModel ShallowCopy()
    {
        // Every member is a string or a number, so changing the copy's properties never changes
        // the original.
        return (CustomerPrintModel)MemberwiseClone();
    }
}

public class CustRegMainList : IDisposable
{
    public void Dispose()
    {
        // The same collection instance is emptied rather than replaced. Anything still holding it,
        // including a shallow copy, also sees it empty.
        CustReg.Clear();
    }
    public ObservableCollection<CustRegMain> CustReg { get; set; } = [];
    /// <summary>
    /// The copy shares the original's ObservableCollection. Adding to it or disposing through
    /// either object affects both.
    /// </summary>
    public CustRegMainList ShallowCopy()
    {
        return (CustRegMainList)MemberwiseClone();
    }
}

public class LeadsProfile
{
    public string Name { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string Address { get; set; } = "";
}
public class RemarkUpdates
{
    /// <summary>
    /// The attribute does not set the value; the initializer does. It only matters to code that
    /// reads the attribute, such as a serializer's default-value handling.
    /// </summary>
    [System.ComponentModel.DefaultValue("")]
    public string id { get; set; } = "";

    [System.ComponentModel.DefaultValue("")]
    public string time { get; set; } = "";

    [System.ComponentModel.DefaultValue("")]
    public string date { get; set; } = "";

    [System.ComponentModel.DefaultValue("")]
    public string Remark { get; set; } = "";

    public string Sales_Agent { get; set; } = "";
}
public class CustomReports
{
    public class CUiList : IDisposable
    {
        public string Title { get; set; } = "";
        public string Sql { get; set; } = "";
        public string Sqlend { get; set; } = "";
        public string printfile { get; set; } = "";
        public Dictionary<string, JobCardField> CTextBoxs { get; set; } = [];
        public void Dispose()
        {
        }
    }
    public class CUiDatas : IDisposable, INotifyPropertyChanged
    {
        public Dictionary<string, string> UiValues { get; set; } = [];
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When called without an argument, CallerMemberName supplies the calling member's name.
        /// Nothing is raised if no handler is subscribed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public void Dispose()
        {
            // The dictionary is cleared in place and no PropertyChanged notification is raised.
            UiValues.Clear();
        }
    }
    public class jobcardformGen : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        public string invNo { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Table { get; set; } = "";
        /// <summary>
        /// The event's delegate field is copied too, so the copy starts with the original's
        /// subscribers attached.
        /// </summary>
        public jobcardformGen ShallowCopy()
        {
            return (jobcardformGen)MemberwiseClone();
        }
    }
}
