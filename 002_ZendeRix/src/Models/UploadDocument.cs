using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A document kept on a staff record (`staff_register`.moredetails.docs): its kind and number,
    /// the stored file and when it expires (ExpireDate as text, read by the expiry notices).
    /// </summary>
    public partial class UploadDocument : ObservableObject
    {
        [ObservableProperty] public partial string CustId { get; set; } = "";
        [ObservableProperty] public partial string DocumentType { get; set; } = "";
        [ObservableProperty] public partial string DocumentNo { get; set; } = "";
        [ObservableProperty] public partial string ImageLocation { get; set; } = "";
        [ObservableProperty] public partial string ExpireDate { get; set; } = "";

        public UploadDocument ShallowCopy() => (UploadDocument)MemberwiseClone();
    }
}
