using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using ZendeRix.Models;

namespace ZendeRix.VM.More;

/// <summary>One choice of a printer picker: the stored value and the shown name.</summary>
public sealed record PrinterPickerOption(string Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// A printer choice bound straight to one setting: reading gives the option the setting holds,
/// choosing writes the option's value back to the setting.
/// </summary>
public sealed class PrinterPicker : ObservableObject
{
    private readonly Func<string> _read;
    private readonly Action<string> _write;

    public PrinterPicker(IReadOnlyList<PrinterPickerOption> options, Func<string> read, Action<string> write)
    {
        Options = options;
        _read = read;
        _write = write;
    }

    /// <summary>The first option ("none") leaves the setting empty.</summary>
    public IReadOnlyList<PrinterPickerOption> Options { get; }

    public PrinterPickerOption? Selected
    {
        get
        {
            var current = _read() ?? "";
            return Options.FirstOrDefault(o => o.Value == current) ?? Options.FirstOrDefault();
        }
        set
        {
            var v = value?.Value ?? "";
            if (v == (_read() ?? "")) return;
            _write(v);
            OnPropertyChanged();
        }
    }
}

/// <summary>
/// The printer pickers of the four order types (table, delivery, take-away, online), either
/// over this PC's printers (by name) or over the print-server configurations (by id).
/// </summary>
public sealed class PrinterPickerSet
{
    private PrinterPickerSet(IReadOnlyList<PrinterPicker> pickers)
    {
        Pickers = pickers;
    }

    /// <summary>The pickers in order type order: table, delivery, take-away, online.</summary>
    public IReadOnlyList<PrinterPicker> Pickers { get; }

    public PrinterPicker? TableOrder => Pickers.ElementAtOrDefault(0);
    public PrinterPicker? DeliveryOrder => Pickers.ElementAtOrDefault(1);
    public PrinterPicker? TakeAwayOrder => Pickers.ElementAtOrDefault(2);
    public PrinterPicker? OnlineOrder => Pickers.ElementAtOrDefault(3);

    /// <summary>Pickers over the installed printers; the setting holds the printer name.</summary>
    public static PrinterPickerSet ForNames(IEnumerable<string> printers, params (Func<string> Get, Action<string> Set)[] targets)
    {
        var options = new List<PrinterPickerOption> { new("", "— None —") };
        options.AddRange((printers ?? Enumerable.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct()
            .Select(p => new PrinterPickerOption(p, p)));
        return new PrinterPickerSet(targets.Select(t => new PrinterPicker(options, t.Get, t.Set)).ToList());
    }

    /// <summary>Pickers over the print-server configurations; the setting holds the config id (0 = none).</summary>
    public static PrinterPickerSet ForConfigs(IEnumerable<PrinterConfigurationModel> configs, params (Func<int> Get, Action<int> Set)[] targets)
    {
        var options = new List<PrinterPickerOption> { new("0", "— None —") };
        options.AddRange((configs ?? Enumerable.Empty<PrinterConfigurationModel>())
            .Select(c => new PrinterPickerOption(c.Id.ToString(), c.Name)));
        return new PrinterPickerSet(targets.Select(t => new PrinterPicker(options,
            () => t.Get().ToString(),
            v => t.Set(int.TryParse(v, out var id) ? id : 0))).ToList());
    }
}
