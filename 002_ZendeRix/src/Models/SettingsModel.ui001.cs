using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet
        {
            /// <summary>The shop's own text shown on the miscellaneous panel of the bill (saved with the settings).</summary>
            public string usertxt { get; set; } = "";

            /// <summary>Puts a print template (by file name) on a bill-form list; a name already there is not added twice.</summary>
            private static void AddToFormList(ObservableCollection<BillJsonInfo> list, string name)
            {
                if (list == null || string.IsNullOrEmpty(name) || list.Any(x => x.Name == name)) return;
                list.Add(new BillJsonInfo { Name = name });
            }

            public void AddBillList1(string name) => AddToFormList(BillList1, name);
            public void AddBillList2(string name) => AddToFormList(BillList2, name);
            public void AddBillList3(string name) => AddToFormList(BillList3, name);
            public void AddBillList4(string name) => AddToFormList(BillList4, name);
            public void AddEstimateList(string name) => AddToFormList(EstimateList, name);
            public void AddOrderList(string name) => AddToFormList(OrderFormList, name);
            public void AddReturnList(string name) => AddToFormList(ReturnFormList, name);
        }
    }
}
