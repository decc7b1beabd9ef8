using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.More;
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;         // provides MessageBox1
using ZendeRix.cs;     // provides PelbeVanHelper1


namespace PelbeVan.Pages.More;

/// <summary>
/// Interaction logic for vmBarcode1.xaml
/// </summary>
public partial class vmBarcode1 : Page
{
    #region Weighing Scale
    /// <summary>
    ///  The Weighing Scale COMport
    /// </summary>
    private SerialPort _serialPort;
    #endregion

    /// <summary>
    /// The page owns this VM; it is never replaced after construction.
    /// </summary>
    private BarcodePrintVM mainModel;

    public vmBarcode1()
    {
        // DataContext is set before InitializeComponent, so bindings resolve against the VM on
        // their first evaluation.
        mainModel = new BarcodePrintVM();
        DataContext = mainModel;

        InitializeComponent();
        Handlers();
        Unloaded += vmBarcode1_Unloaded;
        Loaded += vmBarcode1_Loaded;
    }

    private void vmBarcode1_Loaded(object sender, RoutedEventArgs e)
    {
        // Rebuild the weighing scale port when the page is shown again after being unloaded.
        if (_serialPort == null && SettingsModel._PelbevanSet.bsd.Length == 4)
        {
            _serialPort = new SerialPort(SettingsModel._PelbevanSet.bsd, 9600, Parity.None, 8, StopBits.One);
            _serialPort.DataReceived += port_DataReceived;
            Unloaded -= vmBarcode1_Unloaded;
            Unloaded += vmBarcode1_Unloaded;
        }
    }

    private void vmBarcode1_Unloaded(object sender, RoutedEventArgs e)
    {
        // Tear down the serial port event handler and line to avoid
        // double-binding when this page is navigated to again.
        if (_serialPort != null)
        {
            // Each step is guarded on its own, so a failure in one still lets the later steps run
            // and the field still gets cleared.
            try { _serialPort.DataReceived -= port_DataReceived; } catch { }
            try { if (_serialPort.IsOpen) _serialPort.Close(); } catch { }
            try { _serialPort.Dispose(); } catch { }
            _serialPort = null;
        }
        // One-shot — remove ourselves too.
        Unloaded -= vmBarcode1_Unloaded;
    }
    #region Handlers

    /// <summary>
    /// Add handlers to specific event items.
    /// </summary>
    private void Handlers()
    {
        // Registering on the page catches Z presses bubbling up from any child control, such as
        // the search box.
        AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));

        // Using the COM Port on the Business (usually the COM1)
        // to monitor the incoming weight data.
        if (SettingsModel._PelbevanSet.bsd.Length == 4)
        {
            // The port is created only when the setting is exactly four characters long, such as
            // "COM1". It is opened later, by OpenWeighingScaleCOMPort.
            _serialPort = new SerialPort(SettingsModel._PelbevanSet.bsd, 9600, Parity.None, 8, StopBits.One);

            // The key handler here.
            _serialPort.DataReceived += port_DataReceived;
        }
    }
    #endregion

    #region Key Handler
    /// <summary>
    /// Handle user key inputs.
    /// For Development and Debugging Purpose only
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void HandleKeyDownEvent(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Z)
        {
            OpenWeighingScaleCOMPort();
        }
    }
    #endregion

    #region Weighing Scale Processing
    /// <summary>
    /// Open the COM port to Monitor Weighing Scale sent data
    /// </summary>
    /// <returns></returns>
    public bool OpenWeighingScaleCOMPort()
    {
        try
        {
            // Returns false without reopening when the port is already open.
            if (SettingsModel._PelbevanSet.bsd.Length == 4 && !_serialPort.IsOpen)
            {
                _serialPort.Open();
                return true;
            }
            return false;    
        }
        catch (Exception ee)
        {
            PelbeVan.cs.MessageBox1.ShowE(ee.Message, "loadkgfrom");
        }
        return false;
    }


    /// <summary>
    /// Data received from COM port. The weight value is sent from Weighing Scale to the COM port.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // SerialPort raises DataReceived on a worker thread, so UI state is only touched through
        // the Dispatcher below.
        try
        {
            // Read the data from the COM Port
            string rxtx;
            // The loop makes at most 50 reads, 10 ms apart, which is about half a second. It stops
            // at the first non-zero value or when the port closes. For example, "0.500 kg" becomes
            // "0.500" before it is parsed.
            double qty;

            // The data String is sent by clients in the form like this -
            // "0.510"
            rxtx = string.Empty;

            // Set default value for qty to Zero(0.0).
            qty = 0.0;

            // The Communication might Close before even we try reading it.
            // Also the Data coming from Weighing Scale is usually in the form text
            // (i.e. as we set in its configuration) - "0.500 kg".
            for (int i = 0; i < 50 && qty == 0 && _serialPort.IsOpen; i++)
            {
                // Read the string and Remove the " kg" from it.
                rxtx = _serialPort.ReadExisting().Replace(" kg", "");

                // Convert the String to an real value (Double).
                qty = ZendeRix.cs.PelbeVanHelper1.StringToDouble(rxtx);

                // For Debugging, write it to the console
                if (SettingsModel._PelbevanSet.Debug)
                    Console.WriteLine($"Reading: {rxtx} => {qty}");

                // Pause for a short time (to avoid Game Over)
                System.Threading.Thread.Sleep(10);
            }
            // Now Cecked again if the Scale is transmitting the right data
            if (qty > 0)
            {
                // Only a positive weight reaches the VM. A zero or negative reading leaves
                // WithWeight unchanged.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (SettingsModel._PelbevanSet.Debug)
                        MessageBox1.ShowS(rxtx, "port_DataReceived @ " + qty);

                    // Here the Weight
                    mainModel.WithWeight = qty + "";
                    mainModel.EnableWithWeight = true;
                }));
            }

            // Once done, always close the port connection as we dont need it anymore.
            if (_serialPort.IsOpen) _serialPort.Close();
        }
        catch (Exception ee)
        {
            MessageBox1.Debug(ee.Message,"port_DataReceived");
        }


    }
    #endregion

    #region housekeeping
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        SearchItems.Focus();

        // Refresh the barcode-preview ListBox once it's visible. Without this,
        // when the page is opened from a deep-link to a specific document
        // (POClick / BillClick / etc.) the binding sometimes lands BEFORE the
        // ListBox actually renders them — DISPLAY-BEFORE-DATA race. Calling
        // Refresh() here flushes whatever's currently in the ObservableCollection
        // into the rendered items panel, which fixes that case.
        // No-op if listItem isn't available yet (page mounting just in time) or
        // the framework already showing the items.
        try { listItem?.Items.Refresh(); } catch { }
    }

    //--------------------------------
    private void txt_weightText_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        //this only allows numberical values
        e.Handled = IsTextNumeric(e.Text);
    }

    private static bool IsTextNumeric(string str)
    {
        //only allows 0-9 and '.'

        Regex reg1 = new Regex("[^0-9.]");
        // Returns true when the text has any character other than 0-9 and '.', so the caller sets
        // Handled and rejects that input.
        return reg1.IsMatch(str);

    }
    #endregion
}
