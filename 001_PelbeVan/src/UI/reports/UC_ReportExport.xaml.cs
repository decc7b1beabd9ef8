/*
 * Export button control for report pages. Clicking the button opens a context menu whose
 * DataContext is a private ReportExportVM, and the ReportType, Data and Footer dependency
 * properties pass each new value on to that view model. The printer submenu is rebuilt from the
 * installed printer list each time the menu opens, and each printer entry calls
 * VM.PrintWithPrinter. Optional properties can show an extra command item, change the main
 * button's label, and show a column-settings item that toggles IsColumnSettingsOpen on the host's
 * DataContext through reflection.
 */
using ZendeRix;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using BindingMode = System.Windows.Data.BindingMode;
using Button = Wpf.Ui.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;

using Constants = ZendeRix.Constants;

namespace PelbeVan.UI.reports;

public partial class UC_ReportExport : UserControl
{
    /// <summary>
    /// Command for the optional extra menu item. This property and ExtraMenuHeader share
    /// OnExtraMenuChanged, so changing either one refreshes the item.
    /// </summary>
    public static readonly DependencyProperty ExtraMenuCommandProperty =
        DependencyProperty.Register(nameof(ExtraMenuCommand), typeof(System.Windows.Input.ICommand), typeof(UC_ReportExport), new PropertyMetadata(null, OnExtraMenuChanged));

    public System.Windows.Input.ICommand ExtraMenuCommand
    {
        get => (System.Windows.Input.ICommand)GetValue(ExtraMenuCommandProperty);
        set => SetValue(ExtraMenuCommandProperty, value);
    }

    public static readonly DependencyProperty ExtraMenuHeaderProperty =
        DependencyProperty.Register(nameof(ExtraMenuHeader), typeof(string), typeof(UC_ReportExport), new PropertyMetadata(null, OnExtraMenuChanged));

    public string ExtraMenuHeader
    {
        get => (string)GetValue(ExtraMenuHeaderProperty);
        set => SetValue(ExtraMenuHeaderProperty, value);
    }

    /// <summary>Command 或 Header 变化时刷新「额外导出」菜单项。</summary>
    private static void OnExtraMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((UC_ReportExport)d).ApplyExtraMenuItem();
    }

    /// <summary>
    /// The extra item is shown only while a command is set. A null command collapses the item and
    /// clears its Command. A blank header falls back to the localized Settings string; for example,
    /// a header of "  " displays that string.
    /// </summary>
    private void ApplyExtraMenuItem()
    {
        // The named XAML item does not exist until InitializeComponent has run.
        if (ExtraExportMenuItem == null)
            return;

        if (ExtraMenuCommand == null)
        {
            ExtraExportMenuItem.Visibility = Visibility.Collapsed;
            ExtraExportMenuItem.Command = null;
            return;
        }

        ExtraExportMenuItem.Visibility = Visibility.Visible;
        ExtraExportMenuItem.Command = ExtraMenuCommand;
        ExtraExportMenuItem.Header = string.IsNullOrWhiteSpace(ExtraMenuHeader)
            ? ZendeRix.Properties.language.lang.Settings
            : ExtraMenuHeader;
    }

    public static readonly DependencyProperty ButtonDisplayTextProperty =
        DependencyProperty.Register(nameof(ButtonDisplayText), typeof(string), typeof(UC_ReportExport), new PropertyMetadata(null, OnButtonDisplayTextChanged));

    /// <summary>导出主按钮上显示的文本（为空时为「导出」）。</summary>
    public string ButtonDisplayText
    {
        get => (string)GetValue(ButtonDisplayTextProperty);
        set => SetValue(ButtonDisplayTextProperty, value);
    }

    private static void OnButtonDisplayTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((UC_ReportExport)d).ApplyButtonLabel();
    }

    /// <summary>
    /// A null, empty or whitespace-only ButtonDisplayText shows the localized Export text instead.
    /// </summary>
    private void ApplyButtonLabel()
    {
        var t = ButtonDisplayText;
        ExportLabelText.Text = string.IsNullOrWhiteSpace(t) ? ZendeRix.Properties.language.lang.Export : t;
    }

    public static readonly DependencyProperty ReportTypeProperty =
        DependencyProperty.Register(nameof(ReportType), typeof(Constants.PelbeVanReports), typeof(UC_ReportExport), new PropertyMetadata(default(Constants.PelbeVanReports), OnReportTypeChanged));

    public Constants.PelbeVanReports ReportType
    {
        get => (Constants.PelbeVanReports)GetValue(ReportTypeProperty);
        set => SetValue(ReportTypeProperty, value);
    }

    private static void OnReportTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((UC_ReportExport)d).OnExportTypeChanged((Constants.PelbeVanReports)e.OldValue, (Constants.PelbeVanReports)e.NewValue);

    /// <summary>
    /// Defaults to false. WPF does not run the changed callback for a default value, so the column
    /// item's visibility comes from the XAML until this property first changes.
    /// </summary>
    public static readonly DependencyProperty HasColumnSettingsProperty =
        DependencyProperty.Register(nameof(HasColumnSettings), typeof(bool), typeof(UC_ReportExport),
            new PropertyMetadata(false, OnHasColumnSettingsChanged));

    public bool HasColumnSettings
    {
        get => (bool)GetValue(HasColumnSettingsProperty);
        set => SetValue(HasColumnSettingsProperty, value);
    }

    private static void OnHasColumnSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (UC_ReportExport)d;
        if (control.ColumnVisibilityMenuItem != null)
        {
            control.ColumnVisibilityMenuItem.Visibility =
                (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reads ReportType instead of newValue; inside the change callback both hold the same value.
    /// </summary>
    protected virtual void OnExportTypeChanged(Constants.PelbeVanReports oldValue, Constants.PelbeVanReports newValue)
    {
        VM.SelectedReportType = ReportType;
    }

    /// <summary>
    /// Data and Footer accept any object, and overridable hooks forward each one unchanged to
    /// VM.Data and VM.Footer.
    /// </summary>
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(nameof(Data), typeof(object), typeof(UC_ReportExport), new PropertyMetadata(null, OnDataChanged));

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((UC_ReportExport)d).OnDataChanged(e.OldValue, e.NewValue);
    }

    protected virtual void OnDataChanged(object oldValue, object newValue) => 
        VM.Data = newValue;

    public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(nameof(Footer), typeof(object), typeof(UC_ReportExport), new PropertyMetadata(null, OnFooterChanged));

    public object Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    private static void OnFooterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((UC_ReportExport)d).OnFooterChanged(e.OldValue, e.NewValue);
    }

    protected virtual void OnFooterChanged(object oldValue, object newValue) => 
        VM.Footer = newValue;

    /// <summary>
    /// 内嵌导出按钮，供外部直接引用。
    /// </summary>
    public System.Windows.Controls.Button MainExportButton => ExportButton;

    public UC_ReportExport()
    {
        InitializeComponent();
        // Property-changed callbacks do not fire for default values, so the label and the extra
        // item are applied here once, after the XAML elements exist.
        ApplyButtonLabel();
        ApplyExtraMenuItem();
        // The menu binds to the private view model, not to the control's own DataContext, which
        // ColumnVisibilityMenuItem_Click still uses.
        MainMenu.DataContext = VM;
        MainMenu.Opened += MainMenu_Opened;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so VM already exists when any property
    /// callback forwards a value to it.
    /// </summary>
    readonly ZendeRix.VM.Reports.ReportExportVM VM = new ZendeRix.VM.Reports.ReportExportVM();

    /// <summary>
    /// Clears and refills the print submenu on every opening, so the current printer list is shown
    /// each time. If the lookup throws or yields no entries, a single disabled placeholder item
    /// appears instead.
    /// </summary>
    private void MainMenu_Opened(object sender, RoutedEventArgs e)
    {
        // 动态加载打印机列表到菜单
        PrintMenu.Items.Clear();
        try
        {
            var printers = ZendeRix.cs.PelbeVanHelper2.GetService().GetPrintersList();
            foreach (var printerName in printers)
            {
                if (printerName == "Save as PDF") continue;

                var menuItem = new MenuItem { Header = printerName };
                // Each loop pass has its own printerName, so each handler prints to the printer
                // named on its own item.
                menuItem.Click += (s, _) => VM.PrintWithPrinter(printerName);
                PrintMenu.Items.Add(menuItem);
            }

            if (PrintMenu.Items.Count == 0)
            {
                PrintMenu.Items.Add(new MenuItem { Header = "No printers found", IsEnabled = false });
            }
        }
        catch
        {
            PrintMenu.Items.Add(new MenuItem { Header = "No printers found", IsEnabled = false });
        }
    }

    /// <summary>
    /// Opens the button's context menu directly below the button on a normal click. Nothing happens
    /// if the button has no ContextMenu.
    /// </summary>
    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // 手动显示上下文菜单
        if (sender is System.Windows.Controls.Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// 切换 DataContext 上的 IsColumnSettingsOpen（通过反射直接读写属性值）
    /// </summary>
    private void ColumnVisibilityMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // 获取 DataContext
        var dataContext = this.DataContext;
        // Nothing happens without a DataContext or without a writable IsColumnSettingsOpen
        // property. A property that is not a bool makes the cast throw InvalidCastException.
        if (dataContext == null) return;

        // 使用反射直接获取 IsColumnSettingsOpen 属性
        var propInfo = dataContext.GetType().GetProperty("IsColumnSettingsOpen");

        // 如果属性存在且可写
        if (propInfo != null && propInfo.CanWrite)
        {
            // 直接读取当前值，然后设置为相反值
            var currentValue = (bool)propInfo.GetValue(dataContext);
            propInfo.SetValue(dataContext, !currentValue);
        }
    }
}
