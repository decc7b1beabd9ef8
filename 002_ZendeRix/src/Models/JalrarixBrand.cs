namespace ZendeRix.Models;

/// <summary>A brand of the website catalogue (products refer to it by Id).</summary>
public class JalrarixBrand
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
