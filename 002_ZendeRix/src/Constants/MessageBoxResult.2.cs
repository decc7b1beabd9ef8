namespace ZendeRix.Constants;
/// <summary>
/// Specifies the possible result of a message box. 
/// It provides options for user-interactions, allowing the flow of the program to adapt based on user's response.
/// </summary>
public enum MessageBoxResult
{
    /// <summary>
    /// None is zero, so an unset result reads as None.
    /// </summary>
    None,
    OK,
    No,
    Yes,
    Cancel,
    Primary,
    Secondary,
    Close,
}
