/*
 * Keeps message templates in message_templates, each row holding the whole serialized template in
 * moredetails. Read always overwrites idx with the row id, so the id column, not any idx inside
 * the JSON, names a template. UpdateAsync inserts a template that has no idx yet. Failed inserts,
 * updates and deletes throw with PelbeVanDb.LastError appended.
 */
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs;

/// <summary>The data layer of the message templates (`message_templates`: id, moredetails JSON): list, write, delete.</summary>
public static class MessageTemplatesHelper
{
    /// <summary>
    /// Invalid or undeserializable JSON yields an empty template that still carries its row id, so
    /// one bad row still appears in the list instead of failing it.
    /// </summary>
    private static MessageTemplateModel Read(string id, string json)
    {
        MessageTemplateModel? m = null;
        if (ZendeRixHelper.IsValidJson(json))
        {
            try { m = JsonConvert.DeserializeObject<MessageTemplateModel>(json); } catch (JsonException) { }
        }
        m ??= new MessageTemplateModel();
        m.idx = id;
        return m;
    }

    /// <summary>Every template, by name.</summary>
    public static async Task<List<MessageTemplateModel>> GetAllAsync()
    {
        // The id is cast to text so that it matches the string idx.
        var list = await PelbeVanDb.MySQLSelectTAsync("SELECT CAST(`id` AS CHAR) AS id, `moredetails` FROM `message_templates`;",
            r => Read(r["id"]?.ToString() ?? "", r["moredetails"]?.ToString() ?? ""));
        // Sorted in memory by culture-aware, case-insensitive name.
        return list.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Stores a new template and sets its idx to the new row id.</summary>
    public static async Task InsertAsync(MessageTemplateModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The insert and LAST_INSERT_ID go in one call, so the id read back belongs to this
        // insert; an empty or "0" result means no row was made.
        var id = await PelbeVanDb.MySQLStringAsync("INSERT INTO `message_templates` (`moredetails`) VALUES (@json); SELECT LAST_INSERT_ID();",
            new Dictionary<string, object?> { ["@json"] = JsonConvert.SerializeObject(model) });
        if (string.IsNullOrWhiteSpace(id) || id.Trim() == "0")
            throw new InvalidOperationException("The template could not be saved. " + PelbeVanDb.LastError);
        model.idx = id.Trim();
    }

    /// <summary>Writes the template over its row (a template without a row is inserted).</summary>
    public static async Task UpdateAsync(MessageTemplateModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (string.IsNullOrWhiteSpace(model.idx))
        {
            await InsertAsync(model);
            return;
        }
        bool ok = await PelbeVanDb.MySQLWorkAsync("UPDATE `message_templates` SET `moredetails` = @json WHERE `id` = @id;",
            new Dictionary<string, object?> { ["@json"] = JsonConvert.SerializeObject(model), ["@id"] = model.idx });
        if (!ok) throw new InvalidOperationException("The template could not be saved. " + PelbeVanDb.LastError);
    }

    public static async Task DeleteAsync(string idx)
    {
        // A blank id is a silent no-op; the id is trimmed here but not in UpdateAsync.
        if (string.IsNullOrWhiteSpace(idx)) return;
        bool ok = await PelbeVanDb.MySQLWorkAsync("DELETE FROM `message_templates` WHERE `id` = @id;",
            new Dictionary<string, object?> { ["@id"] = idx.Trim() });
        if (!ok) throw new InvalidOperationException("The template could not be deleted. " + PelbeVanDb.LastError);
    }
}
