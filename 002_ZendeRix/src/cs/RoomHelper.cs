/*
 * Reads and writes room types in room_type and rooms in room_master with parameterized SQL through
 * PelbeVanDb. Rooms link to types by TypeId, and LoadRoomsAsync resolves that id against a type
 * list the caller passes in, so types must be loaded first, as LoadActiveRoomsAsync does. The load
 * methods catch exceptions, send the message to the Debug method of the service registered in
 * MessageBox2, and return whatever rows were gathered before the failure. The save methods run an
 * UPDATE when the model's Id is above zero; otherwise they run an INSERT and then query the new id
 * back into the model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Static helper for Room Type & Room Master CRUD.
    /// </summary>
    public static class RoomHelper
    {
        // ── Load Room Types ────────────────────────────────────────────────
        public static async Task<List<RoomTypeModel>> LoadTypesAsync()
        {
            // Created before the try so that rows read before an exception are still returned.
            var types = new List<RoomTypeModel>();
            try
            {
                // None of the typed getters is guarded by IsDBNull; any exception they raise ends
                // the stream, and the catch keeps the types already added.
                await foreach (var t in PelbeVanDb.MySQLStreamAsync(
                    "SELECT `id`,`Name`,`Capacity`,`Rate`,`Notes` FROM `room_type` ORDER BY `Name`;",
                    r => new RoomTypeModel
                    {
                        Id       = r.GetInt32(r.GetOrdinal("id")),
                        Name     = r.GetString(r.GetOrdinal("Name")),
                        Capacity = r.GetInt32(r.GetOrdinal("Capacity")),
                        Rate     = r.GetDouble(r.GetOrdinal("Rate")),
                        Notes    = r.GetString(r.GetOrdinal("Notes")),
                    }
                ))
                    types.Add(t);
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("RoomHelper.LoadTypesAsync: " + ex.Message); }
            // Never null; an empty list when nothing was read.
            return types;
        }

        // ── Load Room Master ───────────────────────────────────────────────
        public static async Task<List<RoomModel>> LoadRoomsAsync(List<RoomTypeModel>? types,
            bool activeOnly = false)
        {
            var rooms = new List<RoomModel>();
            try
            {
                // Only rows whose Status equals 'Maintenance' are left out; every other status
                // counts as active.
                string where = activeOnly ? "WHERE `Status` != 'Maintenance' " : "";
                await foreach (var room in PelbeVanDb.MySQLStreamAsync(
                    "SELECT `id`,`RoomNo`,`Block`,`Floor`,`TypeId`,`Status`,`Notes` FROM `room_master` "
                    + where + "ORDER BY `Block`, `RoomNo`;",
                    r => (
                        id:       r.GetInt32(r.GetOrdinal("id")),
                        roomNo:   r.GetString(r.GetOrdinal("RoomNo")),
                        block:    r.GetString(r.GetOrdinal("Block")),
                        floor:    r.GetString(r.GetOrdinal("Floor")),
                        typeId:   r.GetInt32(r.GetOrdinal("TypeId")),
                        status:   r.GetString(r.GetOrdinal("Status")),
                        notes:    r.GetString(r.GetOrdinal("Notes"))
                    )
                )) rooms.Add(new RoomModel
                {
                    // Scans the type list for each room. SelectedType is null when types is null
                    // or no type has the room's TypeId, for example TypeId 7 with no type 7 in the
                    // list.
                    Id          = room.id,
                    RoomNo      = room.roomNo,
                    Block       = room.block,
                    Floor       = room.floor,
                    SelectedType = types?.FirstOrDefault(t => t.Id == room.typeId),
                    Status      = room.status,
                    Notes       = room.notes,
                });
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("RoomHelper.LoadRoomsAsync: " + ex.Message); }
            return rooms;
        }

        // ── Save Room Type ─────────────────────────────────────────────────
        public static async Task<bool> SaveTypeAsync(RoomTypeModel t)
        {
            // Name is trimmed, Capacity is raised to at least 1 (0 or -3 become 1) and null Notes
            // become empty. @Id is present for both branches, though the INSERT does not use it.
            var parms = new Dictionary<string, object>
            {
                { "@Name",     (t.Name ?? "").Trim() },
                { "@Capacity", Math.Max(1, t.Capacity) },
                { "@Rate",     t.Rate },
                { "@Notes",    t.Notes ?? "" },
                { "@Id",       t.Id },
            };

            // An Id of 0 or below is treated as a new type.
            if (t.Id > 0)
                return await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `room_type` SET `Name`=@Name,`Capacity`=@Capacity,"
                    + "`Rate`=@Rate,`Notes`=@Notes WHERE `id`=@Id;", parms);
            else
            {
                // New rows start with an empty JSON object in moredetails.
                var ok = await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `room_type` (`Name`,`Capacity`,`Rate`,`Notes`,`moredetails`) VALUES "
                    + "(@Name,@Capacity,@Rate,@Notes,'{}');", parms);
                if (ok)
                {
                    // The new id is read back as the highest id carrying the same trimmed name.
                    var idStr = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `id` FROM `room_type` WHERE `Name`=@Name ORDER BY `id` DESC LIMIT 1;",
                        new Dictionary<string, object> { { "@Name", (t.Name ?? "").Trim() } });
                    // If the lookup returns text that does not parse, newId is 0, so t.Id is set
                    // to 0 and a later save inserts again.
                    int.TryParse(idStr, out int newId);
                    t.Id = newId;
                }
                // Reports only the INSERT's result, not whether the id lookup succeeded.
                return ok;
            }
        }

        // ── Delete Room Type ───────────────────────────────────────────────
        public static Task<bool> DeleteTypeAsync(int id) =>
            PelbeVanDb.MySQLWorkAsync(
                "DELETE FROM `room_type` WHERE `id`=@Id;",
                new Dictionary<string, object> { { "@Id", id } });

        // ── Save Room ──────────────────────────────────────────────────────
        public static async Task<bool> SaveRoomAsync(RoomModel room)
        {
            // A missing type is stored as TypeId 0, and an empty or null Status becomes "Active".
            var parms = new Dictionary<string, object>
            {
                { "@RoomNo", (room.RoomNo ?? "").Trim() },
                { "@Block",  room.Block  ?? "" },
                { "@Floor",  room.Floor  ?? "" },
                { "@TypeId", room.SelectedType?.Id ?? 0 },
                { "@Status", string.IsNullOrEmpty(room.Status) ? "Active" : room.Status },
                { "@Notes",  room.Notes  ?? "" },
                { "@Id",     room.Id },
            };

            // As with types, an Id of 0 or below means a new room.
            if (room.Id > 0)
                return await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `room_master` SET `RoomNo`=@RoomNo,`Block`=@Block,`Floor`=@Floor,"
                    + "`TypeId`=@TypeId,`Status`=@Status,`Notes`=@Notes WHERE `id`=@Id;", parms);
            else
            {
                var ok = await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `room_master` (`RoomNo`,`Block`,`Floor`,`TypeId`,`Status`,`Notes`,`moredetails`) VALUES "
                    + "(@RoomNo,@Block,@Floor,@TypeId,@Status,@Notes,'{}');", parms);
                if (ok)
                {
                    // The new id is read back by the trimmed room number; RoomNoExistsAsync is the
                    // check that tells whether another row already has that number.
                    var idStr = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `id` FROM `room_master` WHERE `RoomNo`=@RoomNo LIMIT 1;",
                        new Dictionary<string, object> { { "@RoomNo", (room.RoomNo ?? "").Trim() } });
                    // An unparseable result sets room.Id to 0, just as for types.
                    int.TryParse(idStr, out int newId);
                    room.Id = newId;
                }
                return ok;
            }
        }

        // ── Delete Room ────────────────────────────────────────────────────
        public static Task<bool> DeleteRoomAsync(int id) =>
            PelbeVanDb.MySQLWorkAsync(
                "DELETE FROM `room_master` WHERE `id`=@Id;",
                new Dictionary<string, object> { { "@Id", id } });

        // ── Check Room Number exists (excluding own id, for edit mode) ─────
        public static async Task<bool> RoomNoExistsAsync(string roomNo, int excludeId = 0)
        {
            // Counts rows with the same trimmed number other than the one being edited; with the
            // default excludeId of 0, only a row whose id is 0 is left out.
            var val = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `room_master` WHERE `RoomNo`=@RoomNo AND `id`!=@Id;",
                new Dictionary<string, object> { { "@RoomNo", (roomNo ?? "").Trim() }, { "@Id", excludeId } });
            // An empty or unparseable count reads as 0, so the method returns false.
            int.TryParse(val, out int n);
            return n > 0;
        }

        // ── Load active rooms ──────────────────────────────────────────────
        public static async Task<List<RoomModel>> LoadActiveRoomsAsync() =>
            await LoadRoomsAsync(await LoadTypesAsync(), activeOnly: true);
    }
}
