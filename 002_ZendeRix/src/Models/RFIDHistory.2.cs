/*
 * Holds one status entry with its time and user, each as a string that defaults to empty.
 */
namespace ZendeRix.Models;

public class RFIDHistory
{
    public string status { get; set; } = string.Empty;
    public string time { get; set; } = string.Empty;
    public string user { get; set; } = string.Empty;
}
