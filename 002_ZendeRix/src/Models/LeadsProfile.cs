/*
 * The name, shop name and address of a lead, each starting as an empty string.
 */
namespace ZendeRix.Models;

public class LeadsProfile
{
    public string Name { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string Address { get; set; } = "";
}
