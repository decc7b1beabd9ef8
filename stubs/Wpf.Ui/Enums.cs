// Stand-in for the Wpf.Ui package (not served here): the enums the program names.
namespace Wpf.Ui.Controls
{
    /// <summary>Look of a button.</summary>
    public enum ControlAppearance
    {
        Primary,
        Secondary,
        Info,
        Transparent
    }

    /// <summary>Backdrop a window asks for. Here it is only kept.</summary>
    public enum WindowBackdropType
    {
        None,
        Auto,
        Mica,
        Acrylic,
        Tabbed
    }

    /// <summary>The icons the program names. The text each one shows is in SymbolGlyphs.</summary>
    public enum SymbolRegular
    {
        Empty,
        Add20,
        Add24,
        Attach24,
        ChevronDown24,
        ChevronLeft24,
        ChevronRight24,
        ChevronUp24,
        CloudOff24,
        Delete24,
        Document24,
        DocumentPdf24,
        DrawerArrowDownload20,
        DrawerArrowDownload24,
        EditArrowBack24,
        Folder24,
        FolderAdd24,
        FolderOpen24,
        Food16,
        FoodCake24,
        Globe24,
        Image24,
        ImageOff24,
        Info20,
        Navigation28,
        Open24,
        PanelLeft20,
        PanelLeftContract20,
        PanelLeftContract24,
        PanelLeftExpand24,
        VehicleCar24,
        ZoomIn24,
        ZoomOut24
    }
}
