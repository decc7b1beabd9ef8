using Newtonsoft.Json;

namespace ZendeRix.Models;

/// <summary>
/// A message template (`message_templates`: id, moredetails JSON): its name, the channel it is
/// sent on, the subject (e-mail) and the body.
/// </summary>
public class MessageTemplateModel
{
    /// <summary>The channels a template can be written for (the messaging the program sends).</summary>
    public static IReadOnlyList<string> Channels { get; } = new[] { "WhatsApp", "SMS", "Email" };

    /// <summary>The row id; not part of the JSON.</summary>
    [JsonIgnore] public string idx { get; set; } = "";
    public string Name { get; set; } = "";
    public string Channel { get; set; } = "WhatsApp";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";

    public override string ToString() => Name;
}
