using static System.Collections.Specialized.BitVector32;
using static System.Net.Mime.MediaTypeNames;

namespace ZendeRix.Constants;

public enum MessageBoxButton
{
    OK = 0,
    YesNo = 1,
    YesNoCancel = 2,
    OKCancel = 3,
}
/// <summary>
/// Several names share one value: Error, Hand and Stop are 16, Exclamation and Warning 48, Asterisk
/// and Information 64. ToString returns one name per value, and a switch cannot list two aliases as
/// separate cases.
/// </summary>
public enum MessageBoxImage
{
    None = 0,
    //
    // Summary:
    //     The message box displays an error message.
    Error = 16,
    //
    // Summary:
    //     The message box contains a symbol consisting of white X in a circle with a red
    //     background.
    Hand = 16,
    //
    // Summary:
    //     The message box contains a symbol consisting of white X in a circle with a red
    //     background.
    Stop = 16,
    //
    // Summary:
    //     The message box contains a symbol consisting of a question mark in a circle.
    Question = 32,
    //
    // Summary:
    //     The message box displays an exclamation warning.
    Exclamation = 48,
    Warning = 48,
    //
    // Summary:
    //     The message box contains a symbol consisting of lowercase letter I in a circle.
    Asterisk = 64,
    //
    // Summary:
    //     The message box displays an icon in the form of a lowercase letter i in a circle,
    //     consisting of a dot above a lowercase letter i in a circle.
    Information = 64
}
public enum MessageType { Error, Notification, Success, Information, None }
