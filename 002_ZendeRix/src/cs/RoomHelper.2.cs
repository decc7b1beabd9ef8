/*
 * Reads, saves and deletes room types (room_type) and rooms (room_master) through PelbeVanDb. The
 * two loaders stream rows into lists; on any exception they report it through MessageBox2's
 * service and return whatever rows were read before the failure. Rooms are linked to types in
 * memory by matching TypeId against an already loaded type list, which is why LoadActiveRoomsAsync
 * loads types first. Both save methods update when Id > 0; otherwise they insert and then query
 * the new id back into the model.
 */
using MySqlConnector;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static class RoomHelper
    {
        public static async Task<List<RoomTypeModel>> LoadTypesAsync()
        {
            var list = new List<RoomTypeModel>();
            try
            {
                // Columns are read with typed getters and no null checks, so a NULL in any column
                // throws, which ends the loop and drops into the catch.
                await foreach (var t in PelbeVanDb.MySQLStreamAsync(
                    "SELECT `id`,`Name`,`Capacity`,`Rate`,`Notes` FROM `room_type` ORDER BY `Name`;",
                    r => new RoomTypeModel
                    {
                        Id = r.GetInt32(r.GetOrdinal("id")),
                        Name = r.GetString(r.GetOrdinal("Name")),
                        Capacity = r.GetInt32(r.GetOrdinal("Capacity")),
                        Rate = r.GetDouble(r.GetOrdinal("Rate")),
                        Notes = r.GetString(r.GetOrdinal("Notes"))
                    }))
                {
                    list.Add(t);
                }
            }
            catch (Exception ex)
            {
                // GetService throws if no service has been set, and that exception escapes this
                // catch.
                MessageBox2.GetService().Debug("RoomHelper.LoadTypesAsync: " + ex.Message);
            }
            return list;
        }

        public static async Task<List<RoomModel>> LoadRoomsAsync(List<RoomTypeModel> types, bool activeOnly = false)
        {
            var list = new List<RoomModel>();
            try
            {
                // Only the Maintenance status is excluded; every other status value is kept.
                var where = activeOnly ? "WHERE `Status` != 'Maintenance' " : "";
                await foreach (var room in PelbeVanDb.MySQLStreamAsync(
                    "SELECT `id`,`RoomNo`,`Block`,`Floor`,`TypeId`,`Status`,`Notes` FROM `room_master` " + where + "ORDER BY `Block`, `RoomNo`;",
                    r => new
                    {
                        // Rows are first read into an anonymous object because the type is
                        // resolved afterwards from the passed-in list.
                        Id = r.GetInt32(r.GetOrdinal("id")),
                        RoomNo = r.GetString(r.GetOrdinal("RoomNo")),
                        Block = r.GetString(r.GetOrdinal("Block")),
                        Floor = r.GetString(r.GetOrdinal("Floor")),
                        TypeId = r.GetInt32(r.GetOrdinal("TypeId")),
                        Status = r.GetString(r.GetOrdinal("Status")),
                        Notes = r.GetString(r.GetOrdinal("Notes"))
                    }))
                {
                    // SelectedType is null when types is null or no type has a matching Id.
                    list.Add(new RoomModel
                    {
                        Id = room.Id,
                        RoomNo = room.RoomNo,
                        Block = room.Block,
                        Floor = room.Floor,
                        SelectedType = types?.FirstOrDefault(t => t.Id == room.TypeId),
                        Status = room.Status,
                        Notes = room.Notes
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("RoomHelper.LoadRoomsAsync: " + ex.Message);
            }
            return list;
        }

        public static async Task<bool> SaveTypeAsync(RoomTypeModel t)
        {
            // Name is trimmed and Capacity is raised to at least 1, so 0 or -3 are stored as 1.
            // The same dictionary serves both the UPDATE and the INSERT.
            var pars = new Dictionary<string, object>
            {
                ["@Name"] = (t.Name ?? "").Trim(),
                ["@Capacity"] = System.Math.Max(1, t.Capacity),
                ["@Rate"] = t.Rate,
                ["@Notes"] = t.Notes ?? "",
                ["@Id"] = t.Id
            };
            // An Id of 0 or less means the type is new.
            if (t.Id > 0)
            {
                return await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `room_type` SET `Name`=@Name,`Capacity`=@Capacity,`Rate`=@Rate,`Notes`=@Notes WHERE `id`=@Id;",
                    pars);
            }
            else
            {
                // New rows start with an empty JSON object in moredetails.
                var ok = await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `room_type` (`Name`,`Capacity`,`Rate`,`Notes`,`moredetails`) VALUES (@Name,@Capacity,@Rate,@Notes,'{}');",
                    pars);
                if (ok)
                {
                    // The new id is found by name, taking the highest id, so if two types share a
                    // name the newest row wins. If the result does not parse, TryParse gives 0 and
                    // t.Id becomes 0 even though ok is true.
                    var idStr = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `id` FROM `room_type` WHERE `Name`=@Name ORDER BY `id` DESC LIMIT 1;",
                        new Dictionary<string, object> { ["@Name"] = (t.Name ?? "").Trim() });
                    int.TryParse(idStr, out var id);
                    t.Id = id;
                }
                return ok;
            }
        }

        /// <summary>
        /// Deletes by id only; rooms whose TypeId points at this type are not changed here.
        /// </summary>
        public static Task<bool> DeleteTypeAsync(int id)
        {
            return PelbeVanDb.MySQLWorkAsync(
                "DELETE FROM `room_type` WHERE `id`=@Id;",
                new Dictionary<string, object> { ["@Id"] = id });
        }

        public static async Task<bool> SaveRoomAsync(RoomModel room)
        {
            // With no selected type, TypeId is stored as 0. An empty Status is saved as "Active".
            var pars = new Dictionary<string, object>
            {
                ["@RoomNo"] = (room.RoomNo ?? "").Trim(),
                ["@Block"] = room.Block ?? "",
                ["@Floor"] = room.Floor ?? "",
                ["@TypeId"] = room.SelectedType?.Id ?? 0,
                ["@Status"] = string.IsNullOrEmpty(room.Status) ? "Active" : room.Status,
                ["@Notes"] = room.Notes ?? "",
                ["@Id"] = room.Id
            };
            if (room.Id > 0)
            {
                return await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `room_master` SET `RoomNo`=@RoomNo,`Block`=@Block,`Floor`=@Floor,`TypeId`=@TypeId,`Status`=@Status,`Notes`=@Notes WHERE `id`=@Id;",
                    pars);
            }
            else
            {
                var ok = await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `room_master` (`RoomNo`,`Block`,`Floor`,`TypeId`,`Status`,`Notes`,`moredetails`) VALUES (@RoomNo,@Block,@Floor,@TypeId,@Status,@Notes,'{}');",
                    pars);
                if (ok)
                {
                    // The id is looked up by RoomNo with LIMIT 1 and no ordering, so the result
                    // depends on room numbers being unique. RoomNoExistsAsync lets callers check
                    // that before saving.
                    var idStr = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `id` FROM `room_master` WHERE `RoomNo`=@RoomNo LIMIT 1;",
                        new Dictionary<string, object> { ["@RoomNo"] = (room.RoomNo ?? "").Trim() });
                    int.TryParse(idStr, out var id);
                    room.Id = id;
                }
                return ok;
            }
        }

        public static Task<bool> DeleteRoomAsync(int id)
        {
            return PelbeVanDb.MySQLWorkAsync(
                "DELETE FROM `room_master` WHERE `id`=@Id;",
                new Dictionary<string, object> { ["@Id"] = id });
        }

        /// <summary>
        /// When editing, pass the room's own Id as excludeId so its current row is not counted as a
        /// duplicate. The number is trimmed the same way SaveRoomAsync trims it, and a non-numeric
        /// result counts as 0, which returns false.
        /// </summary>
        public static async Task<bool> RoomNoExistsAsync(string roomNo, int excludeId = 0)
        {
            var s = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `room_master` WHERE `RoomNo`=@RoomNo AND `id`!=@Id;",
                new Dictionary<string, object> { ["@RoomNo"] = (roomNo ?? "").Trim(), ["@Id"] = excludeId });
            int.TryParse(s, out var n);
            return n > 0;
        }

        /// <summary>
        /// Types are reloaded on every call, so each room's SelectedType reflects the current
        /// room_type rows.
        /// </summary>
        public static async Task<List<RoomModel>> LoadActiveRoomsAsync()
        {
            var types = await LoadTypesAsync();
            return await LoadRoomsAsync(types, activeOnly: true);
        }
    }
}
