/*
 * One history entry: a status with its time and user, all kept as plain strings.
 */
namespace ZendeRix.Models;

public class RFIDHistory
{
    public string status { get; set; } = string.Empty;
    public string time { get; set; } = string.Empty;
    public string user { get; set; } = string.Empty;
}
