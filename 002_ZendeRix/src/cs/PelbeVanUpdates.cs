/*
 * Brings a MySQL database's schema up to the version this build expects, and records each step in
 * the `update` table. RunForDatabaseAsync first takes a per-database named lock on a connection of
 * its own. It then reads the starting version and calls UpdatePelbevan, which reads the stored
 * version once and runs the step block that matches it. Most steps go through addcol, which sends
 * the step's SQL together with the new version and then calls UpdatePelbevan again, so the chain
 * advances by recursion until no block matches. The remaining methods build guarded SQL, check
 * columns, back-fill data and verify earlier steps.
 */
using ClosedXML.Excel;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Text.Json;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.Helper;
using ZendeRix.Models.Sealed;
using static ZendeRix.Models.PProduction;
using ZendeRix.Constants;
using System.Diagnostics;

namespace ZendeRix.cs
{
    /// <summary>
    /// Holds no mutable state: the only fields are the read-only table list and the database name
    /// read at class initialisation. Every SQL call goes through PelbeVanDb, so a step acts on
    /// whichever database PelbeVanDb targets at that moment. RunForDatabaseAsync sets that target
    /// with its connection override.
    /// </summary>
    public static class PelbeVanUpdates
    {
        /// <summary>
        /// Runs every pending schema update for <paramref name="cs"/> and reports what it did.
        /// Serialised per database with a named MySQL lock; <paramref name="waitSeconds"/> bounds how
        /// long a second caller waits for the first to finish.
        /// </summary>
        public static async Task<UpdateRun> RunForDatabaseAsync(String cs, int waitSeconds, bool ensureOutletSchema)
        {
            // The named lock is connection-owned: MySQL releases it the moment its connection drops.
            String resolved = PelbeVanDb.ResolveConnectionString(cs);
            // A dedicated connection that holds only the named lock. The schema work goes through
            // PelbeVanDb, so the lock stays held for as long as this connection is open, whatever
            // the update connections do.
            MySqlConnector.MySqlConnection lockConn = new MySqlConnector.MySqlConnection(resolved);

            // Asks MySQL for the lock whose name is built from the prefix and the connection's
            // current schema, waiting up to the given number of seconds. GET_LOCK returns 1 when
            // the lock is granted, 0 on timeout and NULL on error, so only a 1 counts as success.
            // A value of 0 returns at once, which lets the first probe test the lock without
            // blocking.
            async Task<Boolean> TryLockAsync(int seconds)
            {
                // DATABASE() is evaluated on lockConn, so two callers contend only when their
                // connection strings select the same schema. Two schemas on one server get
                // different lock names and do not block each other.
                MySqlConnector.MySqlCommand get = new MySqlConnector.MySqlCommand("SELECT GET_LOCK(CONCAT('pelbevan_update:', DATABASE()), @w);", lockConn);
                try
                {
                    get.Parameters.AddWithValue("@w", seconds);
                    // The client timeout must outlast the server-side wait, or the driver would
                    // abort a GET_LOCK that is still waiting. A 5-second slice gets a 35-second
                    // timeout, and a zero-second probe gets the floor of 30.
                    get.CommandTimeout = Math.Max(30, seconds + 30);
                    object result = await get.ExecuteScalarAsync();
                    // A NULL result, which arrives as DBNull, and a 0 both mean the lock was not
                    // acquired.
                    return result != null && !(result is DBNull) && Convert.ToInt32(result) == 1;
                }
                finally
                {
                    // The command is disposed on every path, including a timeout or a dropped
                    // connection, so repeated probes leave no open commands on lockConn.
                    if (get != null) await get.DisposeAsync();
                }
            }

            // Builds the progress text shown while waiting. IS_USED_LOCK gives the connection id
            // that holds the lock, and PROCESSLIST supplies that connection's host and running
            // time. The subquery adds this connection's own host for comparison. The method
            // returns an empty string when nothing holds the lock any more or when the query
            // fails; callers then fall back to a generic message.
            async Task<String> DescribeLockHolderAsync()
            {
                try
                {
                    // The holder and this connection are both looked up in PROCESSLIST in one
                    // round trip, so the host comparison below uses values read at the same
                    // moment.
                    MySqlConnector.MySqlCommand who = new MySqlConnector.MySqlCommand("SELECT p.`HOST`, p.`TIME`, (SELECT m.`HOST` FROM information_schema.PROCESSLIST m WHERE m.`ID` = CONNECTION_ID()) FROM information_schema.PROCESSLIST p WHERE p.`ID` = IS_USED_LOCK(CONCAT('pelbevan_update:', DATABASE()));", lockConn);
                    try
                    {
                        // A short timeout keeps a slow server from delaying the wait loop, which
                        // calls this between probes.
                        who.CommandTimeout = 15;
                        MySqlConnector.MySqlDataReader r = await who.ExecuteReaderAsync();
                        try
                        {
                            // No row means the lock was released between the failed probe and this
                            // query, or its holder is no longer listed in PROCESSLIST.
                            if (!await r.ReadAsync())
                                return "";
                            // PROCESSLIST reports the host with its port, so the port is cut off
                            // before comparing; otherwise two connections from the same machine
                            // would never compare equal.
                            String holderHost = HostOnly(r[0]);
                            String ownHost = HostOnly(r[2]);
                            // A NULL running time is shown as 0:00 rather than failing the
                            // conversion.
                            long running = r[1] is DBNull ? 0L : Convert.ToInt64(r[1]);
                            // The holder's host is named only when it differs from this machine's.
                            // Two instances on one computer therefore get no host in brackets.
                            String holder = holderHost.Length == 0 || holderHost == ownHost ? "" : " (" + holderHost + ")";
                            // TIME is in seconds and is shown as minutes:seconds, with the seconds
                            // padded to two digits; 135 seconds becomes 2:15 and 62 seconds
                            // becomes 1:02.
                            return $"Waiting for another PelbeVan{holder} to finish updating the database (running {running / 60L}:{running % 60L:00})…";
                        }
                        finally
                        {
                            if (r != null) await r.DisposeAsync();
                        }
                    }
                    finally
                    {
                        if (who != null) await who.DisposeAsync();
                    }
                }
                catch
                {
                    // Any failure only costs the detail text; the caller goes on waiting with the
                    // generic message.
                    return "";
                }
            }

            try
            {
                // Opened before the first probe. The lock lives exactly as long as this session,
                // so everything that follows depends on this connection staying open.
                await lockConn.OpenAsync();

                // The zero-second probe: when the lock is free this call takes it and the whole
                // waiting branch is skipped.
                if (!await TryLockAsync(0))
                {
                    Boolean got = false;
                    // A waitSeconds of 0 or less means the caller does not wait at all and gets
                    // the Ran false result below.
                    if (waitSeconds > 0)
                    {
                        // Say who is holding the lock before entering the wait.
                        String holder = await DescribeLockHolderAsync();

                        // The progress scope shows the waiting text for the whole loop and is
                        // closed as soon as the lock is granted or the budget runs out.
                        using (DbUpdateProgress.Waiting(holder.Length > 0 ? holder : "Waiting for another PelbeVan to finish updating the database…"))
                        {
                            Stopwatch waited = Stopwatch.StartNew();
                            // Loops until the lock is granted or the elapsed time reaches the
                            // budget. Each iteration blocks inside GET_LOCK for at most its slice,
                            // so the holder text is refreshed about every five seconds.
                            while (!got && waited.Elapsed.TotalSeconds < waitSeconds)
                            {
                                // Probe in slices no longer than the caller's remaining budget.
                                Int32 slice = (Int32)Math.Clamp(waitSeconds - waited.Elapsed.TotalSeconds, 1, 5);
                                // Worked example with waitSeconds 12: the first two slices are 5
                                // each. Then 12 minus about 10.3 leaves 1.7, which the cast
                                // truncates to 1. The clamp keeps every slice at least 1, so a
                                // nearly spent budget never turns into a zero-second probe.
                                got = await TryLockAsync(slice);

                                if (!got)
                                {
                                    // Refresh the holder while waiting.
                                    String waiting = await DescribeLockHolderAsync();
                                    // The refreshed text replaces the earlier one, so a new holder
                                    // or a longer running time shows up while this caller is still
                                    // waiting.
                                    DbUpdateProgress.ReportWaiting(waiting.Length > 0 ? waiting : "Waiting for another PelbeVan to finish updating the database…");
                                }
                            }
                        }
                    }

                    // Either waiting was not allowed or the budget ran out. This return comes
                    // before the inner try, so no RELEASE_LOCK is sent for a lock that was never
                    // held, and disposing lockConn is the only cleanup.
                    if (!got)
                    {
                        // Ran false with empty versions tells the caller this call changed
                        // nothing.
                        return new UpdateRun(Ran: false, From: "", To: "", Note: "Another PelbeVan is updating this database.");
                    }
                }

                // The lock release in the finally below runs inside this scope and the progress
                // scope, so both end only after the lock has been given back.
                using (PelbeVanAuditContext.LimitLockWait(60))
                {
                using (DbUpdateProgress.Lazy("Updating database…"))
                {
                // From this point on the lock is held, which is why the release sits in this try's
                // finally and not in the outer one.
                try
                {
                // With a non-empty cs, every PelbeVanDb call in this block targets that database.
                // An empty cs keeps the current target, and using on a null value does nothing.
                using (String.IsNullOrEmpty(cs) ? null : PelbeVanDb.PushConnectionOverride(cs))
                {
                    // Read before any step runs so the result can report the starting version; a
                    // null read becomes an empty From.
                    string upvr = await PelbeVanDb.MySQLStringAsync("SELECT `version` FROM `update`;", "", false);
                    String updateFrom = upvr ?? "";
                    // Runs the whole chain and returns the version stored afterwards, which
                    // becomes To.
                    String updateTo = await UpdatePelbevan();

                    if (ensureOutletSchema)
                    {
                        // The outlet schema work runs only after the version chain has returned,
                        // so it sees the tables as the last step left them.
                        await PelbeVanBranchSchema.EnsureAsync(cs);
                    }

                    // The result is built inside the override scope, but its values are plain
                    // strings, so nothing in it depends on the override after the scope ends.
                    return new UpdateRun(Ran: true, From: updateFrom, To: updateTo, Note: "");
                }
                }
                finally
                {
                    // Releasing explicitly lets a waiting instance go ahead before this connection
                    // is disposed. Errors are ignored because disposing the connection in the
                    // outer finally also frees the lock.
                    try
                    {
                        MySqlConnector.MySqlCommand rel = new MySqlConnector.MySqlCommand("SELECT RELEASE_LOCK(CONCAT('pelbevan_update:', DATABASE()));", lockConn);
                        try { await rel.ExecuteScalarAsync(); }
                        finally { if (rel != null) await rel.DisposeAsync(); }
                    }
                    catch { }
                }
                }
                }
            }
            finally
            {
                if (lockConn != null)
                    await lockConn.DisposeAsync();
            }
        }

        /// <summary>
        /// Applies every schema update this database is missing, one version at a time. Returns the
        /// version this database is on after the run.
        /// </summary>
        public static async Task<String> UpdatePelbevan()
        {
            // Each recursive call has its own try, so an exception is caught by the frame that
            // raised it. That frame shows the message and still returns the stored version to its
            // caller, and the outer frames carry on.
            try
            {
                // The version is read once per call, and every if below tests this snapshot. A
                // block that changes the stored version leads into a later block only when it
                // recurses, as addcol does, or reassigns upvr itself.
                String upvr = await PelbeVanDb.MySQLStringAsync("select `version` from `update`", "", false);
                // An empty read is treated as a fresh database: the update table is created,
                // optional seed SQL is run and version 5.0 is inserted. upvr stays empty, so the
                // 5.0 block does not run in this call, and the next call starts from 5.0.
                if (upvr == "")
                {
                    DbUpdateProgress.MarkWork("Creating database tables…");
                    await PelbeVanDb.MySQLWorkAsync("CREATE TABLE IF NOT EXISTS `update` (`id` INT NOT NULL AUTO_INCREMENT,`Date` VARCHAR(45) NOT NULL,`version` VARCHAR(45) NOT NULL,PRIMARY KEY(`id`));");
                    // The relative path resolves against the process's current directory. When the
                    // file is absent, the seed step is skipped without a message.
                    String Path = @"settings/RawSqlFix.json";
                    if (System.IO.File.Exists(Path))
                    {
                        SettingsModel.CList Orders = JsonConvert.DeserializeObject<SettingsModel.CList>(System.IO.File.ReadAllText(Path));
                        // Each entry's Value is sent as its own SQL call, in the order the list
                        // holds the entries.
                        foreach (var row in Orders.Data)
                        {
                            await PelbeVanDb.MySQLWorkAsync(row.Value);
                        }
                        MessageBox2.GetService().ShowS("Updated", "", 2);
                    }

                    // An INSERT rather than an UPDATE because the table was just created empty.
                    // From here on every step updates the row this creates.
                    await PelbeVanDb.MySQLWorkAsync("INSERT INTO `update` ( `Date`, `version`) VALUES ( '16-Nov-21', '5.0');");
                }
                if (upvr == "5.0")
                {
                    Announce("Update5.0.0.2");
                    // On a true result the success message is shown and the chain continues; on
                    // false only the error message is shown and this call's chain ends at 5.0.
                    if (await PelbeVanDb.MySQLWorkAsync(" ALTER TABLE  `category` ADD COLUMN `Printer` VARCHAR(105) NOT NULL AFTER `Aliascat`;" +
                        " ALTER TABLE `inventory` ADD COLUMN `free` DOUBLE NOT NULL AFTER `Notes`;" +
                        $"UPDATE `update` SET `version` = '5.0.0.2',`Date`='26-Nov-21';"))
                    {

                        MessageBox2.GetService().ShowS("Updated 5.0.0.2");
                        // After a success this call re-enters UpdatePelbevan, which re-reads the
                        // stored version and applies the next step. The chain advances by
                        // recursion, one stack frame per step. This frame keeps its stale upvr, so
                        // it matches no later block.
                        await UpdatePelbevan();
                    }
                    else
                        MessageBox2.GetService().ShowE("Update 5.0.0.2 Error");
                }

                // addcol with mode invoicenoOrder adds the column as INT NOT NULL only when SHOW
                // COLUMNS does not find it. The version write follows in both cases, and on
                // success the chain continues in a recursive call.
                if (upvr == "5.0.0.2")
                {
                    await addcol("invoiceno", "invoicenoOrder", "", "INT", "", "5.0.0.3", "28-Nov-2", 0);
                }
                if (upvr == "5.0.0.3")
                {
                    // Here beforesql is empty and postedsql carries the change of
                    // items.Description to MEDIUMTEXT. After the status column is ensured, that
                    // change is sent in the same batch as the version write.
                    await addcol("powers", "status", "", "VARCHAR(20)",
                        "ALTER TABLE `items` CHANGE COLUMN `Description` `Description` MEDIUMTEXT CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL;", "5.0.0.4", "30-Nov-21", 0);
                }
                if (upvr == "5.0.0.4")
                {
                    // tbl and mode are empty, so addcol takes its no-column path. Both CREATE
                    // statements use IF NOT EXISTS, so a table that is already present does not
                    // fail the batch.
                    await addcol("", "", "CREATE TABLE  IF NOT EXISTS `leads` (`id` int NOT NULL AUTO_INCREMENT, `moredetails` json NOT NULL, PRIMARY KEY (`id`)) ENGINE=InnoDB AUTO_INCREMENT=1 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci;\r\n" +
                                "CREATE TABLE  IF NOT EXISTS `complaints` (`id` INT NOT NULL AUTO_INCREMENT, `cust_id` VARCHAR(10) NULL, `cust_name` VARCHAR(45) NULL, `moredetails` JSON NULL, `status` VARCHAR(20) NULL, `dated` DATETIME NULL, PRIMARY KEY(`id`));", "", "", "5.0.0.5", "04-Dec-21", 0);
                }
                if (upvr == "5.0.0.5")
                {//expence
                    // sql1 stays empty when PayeeName already exists, and UpdateVertion then sends
                    // only the version write.
                    String sql1 = "";
                    if (!await CheckMysqlCol("", "expence", "PayeeName"))
                    {
                        sql1 = sql1 + "ALTER TABLE `expence` ADD COLUMN `PayeeName` VARCHAR(45) NOT NULL AFTER `md`;";
                    }
                    // UpdateVertion's task is not awaited, and UpdateVertion does not call
                    // UpdatePelbevan. No later block matches this frame's snapshot, so this call
                    // ends here, and the next UpdatePelbevan call continues from the version it
                    // writes.
                    UpdateVertion("5.0.0.6", sql1, "04-Dec-21");
                }
                if (upvr == "5.0.0.6")
                {
                    Announce("Update5.0.0.7");
                    if (await PelbeVanDb.MySQLWorkAsync("UPDATE sales_items INNER JOIN items ON sales_items.ItemID = items.UID SET sales_items.Wholesale = items.BuyingPrice WHERE sales_items.Wholesale = '0';" +
                        "UPDATE `update` SET `version` = '5.0.0.7',`Date`='23-Dec-21'; "))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.0.0.7");
                    }
                    else
                        MessageBox2.GetService().ShowE("Update 5.0.0.7 Error");
                }
                if (upvr == "5.0.0.7")
                {//5.0.0.8
                    Announce("Update5.0.0.8");
                    if (await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `journal` CHANGE COLUMN `Narration` `Narration` VARCHAR(250) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL;" +
                            $"UPDATE `update` SET `version` = '5.0.0.8',`Date`='04-Jan-22'; "))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.0.0.8");
                    }
                    else
                        MessageBox2.GetService().ShowE("Update 5.0.0.8 Error");
                }
                if (upvr == "5.0.0.8")
                {//5.0.0.9
                    Announce("Update5.0.0.9");
                    // goodsreceipt is created without IF NOT EXISTS. If the table already exists
                    // the batch fails before its version write, and the version stays at 5.0.0.8.
                    if (await PelbeVanDb.MySQLWorkAsync("CREATE TABLE `goodsreceipt` (\r\n" +
                            "                          `id` int NOT NULL AUTO_INCREMENT,\r\n" +
                            "                          `RefNo` varchar(45) CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci NOT NULL,\r\n" +
                            "                          `Date` date NOT NULL,\r\n" +
                            "                          `RefDate` date NOT NULL,\r\n" +
                            "                          `SupplierName` varchar(45) CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci NOT NULL,\r\n" +
                            "                          `NoofItems` varchar(45) CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci NOT NULL,\r\n" +
                            "                          `Remarks` varchar(45) CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci NOT NULL,\r\n" +
                            "                          `AmountGR` varchar(45) NOT NULL,\r\n" +
                            "                          PRIMARY KEY(`id`)\r\n" +
                            "                        ) ENGINE = InnoDB AUTO_INCREMENT = 2 DEFAULT CHARSET = utf8; " +
                            $"UPDATE `update` SET `version` = '5.0.0.9',`Date`='28-Jan-22'; "))
                    {

                        MessageBox2.GetService().ShowS("Updated 5.0.0.9");
                    }
                    else
                        MessageBox2.GetService().ShowE("Update 5.0.0.9 Error");
                }
                if (upvr == "5.0.0.9")
                {//5.0.0.10
                    Announce("Update5.0.0.10");
                    // The three new staff_register columns are added in one ALTER. The success
                    // message depends only on that batch.
                    if (await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `staff_register` \r\n" +
                        "                            ADD COLUMN `id` INT NOT NULL FIRST,\r\n" +
                        "                            ADD COLUMN `moredetails` JSON NOT NULL,\r\n" +
                        "                            ADD COLUMN `status` VARCHAR(15) NOT NULL; " +
                            $"UPDATE `update` SET `version` = '5.0.0.10',`Date`='08-Feb-22'; "))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.0.0.10");
                    }
                    else
                        MessageBox2.GetService().ShowE("Update 5.0.0.10 Error");

                    // Runs after the ALTER batch whatever its outcome, streaming every staff row
                    // so that each can be given a number in the new id column.
                    var staffregister = PelbeVanDb.MySQLStreamAsync<StaffRegister>("SELECT * FROM `staff_register`", r => new StaffRegister
                    {
                        IdstaffRegister = r["idstaff_register"] is DBNull ? null : r["idstaff_register"].ToString(),
                        FnameStaff = r["fname_staff"] is DBNull ? "" : r["fname_staff"].ToString(),
                        LnameStaff = r["lname_staff"] is DBNull ? "" : r["lname_staff"].ToString()
                    });
                    await foreach (var row in staffregister)
                    {
                        // Each staff row takes invoiceno's Accno plus one as its id, and Accno is
                        // advanced only after that update succeeds. With Accno 40, the first row
                        // gets 41 and Accno becomes 41, then the next row gets 42. The row key is
                        // escaped with MEs before it is spliced into the SQL.
                        if (await PelbeVanDb.MySQLWorkAsync("UPDATE `staff_register` SET `id` = (SELECT Accno+1 AS 'ID' FROM `invoiceno` LIMIT 1) WHERE(`idstaff_register` = '" + PelbeVanDb.MEs(row.IdstaffRegister ?? "") + "' );"))
                        {
                            if (await PelbeVanDb.MySQLWorkAsync($"UPDATE `invoiceno` SET `Accno`=Accno+1 "))
                            {
                                // One info message per staff row, so a large staff table produces
                                // as many messages as it has rows.
                                MessageBox2.GetService().ShowI($"User details for {row.FnameStaff} {row.LnameStaff} updated!", "User updated.");
                            }
                        }

                    }
                }
                if (upvr == "5.0.0.10")
                {
                    // Ensures expence.md as VARCHAR(20) and records 5.0.0.11. From here most steps
                    // go through addcol, which re-enters UpdatePelbevan after a successful write,
                    // so each step runs in its own stack frame.
                    await addcol("expence", "md", "", "VARCHAR(20)", "", "5.0.0.11", "11-Feb-22", 0);
                }
                if (upvr == "5.0.0.11")
                {
                    await addcol("invoiceno", "invoicenoD", "", "INT", "", "5.0.0.12", "26-Feb-22", 0);
                }
                if (upvr == "5.0.0.12")
                {
                    // Copies BuyingPrice into cost only for items whose cost is 0 and whose buying
                    // price is positive; every other item keeps its cost.
                    await addcol("", "", "UPDATE `items` SET `cost` = `BuyingPrice` WHERE (`cost` = 0 AND `BuyingPrice`>0);", "", "", "5.1.0.1", "04-Mar-22", 0);
                }
                if (upvr == "5.1.0.1")
                {
                    // INSERT IGNORE turns the account insert into a no-op when id -3 already
                    // exists, so running it again does not fail the batch. Expense rows with a
                    // blank Payee are then pointed at that account.
                    await addcol("", "", "INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`taxble`,`TaxRegNo`,`OpDate`) VALUES('-3', 'Counter Expenses', '', '15', '', '',\r\n                            '', '168', 'False', '', '2022-03-05');UPDATE `expence` SET `Payee` = '-3' WHERE (`Payee` = '');", "", "", "5.1.0.2", "04-Mar-22", 0);
                }
                if (upvr == "5.1.0.2")
                {//2022-03-12
                    // Ensures expence.moredetails as JSON NOT NULL, added only when SHOW COLUMNS
                    // does not find it.
                    await addcol("expence", "moredetails", "", "JSON", "", "5.1.0.3", "12-Mar-22", 0);
                }
                if (upvr == "5.1.0.3")
                {

                    // Both columns are redefined as DOUBLE NOT NULL; CHANGE COLUMN names them
                    // twice because the name is kept unchanged.
                    await addcol("", "", "ALTER TABLE `sales_items_temp` CHANGE COLUMN `Disc` `Disc` DOUBLE NOT NULL ,CHANGE COLUMN `Vat` `Vat` DOUBLE NOT NULL ;", "", "", "5.1.0.4", "28-Mar-22", 0);
                }
                if (upvr == "5.1.0.4")
                {

                    // Converts four tables, including existing text columns, to utf8 with
                    // utf8_unicode_ci collation in one batch.
                    await addcol("", "", "ALTER TABLE `complaints` CONVERT TO CHARACTER SET utf8 COLLATE utf8_unicode_ci;\r\n" +
                                "                    ALTER TABLE `leads` CONVERT TO CHARACTER SET utf8 COLLATE utf8_unicode_ci;\r\n" +
                                "                    ALTER TABLE `goodsreceipt` CONVERT TO CHARACTER SET utf8 COLLATE utf8_unicode_ci;\r\n" +
                                "                    ALTER TABLE `update` CONVERT TO CHARACTER SET utf8 COLLATE utf8_unicode_ci;", "", "", "5.1.0.5", "29-Mar-22", 0);
                }
                if (upvr == "5.1.0.5")
                {
                    // Another account row with a fixed negative id, skipped by INSERT IGNORE if it
                    // is already present.
                    await addcol("", "", "INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`,`subGroup`,`taxble`,`OpDate`) VALUES('-4', 'Round off', 'Round off', '15', '165', 'False', '0001-01-01');", "", "", "5.1.0.6", "05-Apr-22", 0);
                }
                if (upvr == "5.1.0.6")
                {
                    Announce("Update5.1.0.7");
                    // Adds daily_closing.moredetails and makes id_closing the first,
                    // auto-increment column in one ALTER before the version write.
                    if (await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `daily_closing` ADD COLUMN `moredetails` JSON NOT NULL,\r\n" +
                                    "                                    CHANGE COLUMN `id_closing` `id_closing` INT NOT NULL AUTO_INCREMENT FIRST; " +
                            $" UPDATE `update` SET `version` = '5.1.0.7',`Date`='09-Apr-22'; "))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.1.0.7");
                        upvr = "5.1.0.7";

                    }
                    else
                        MessageBox2.GetService().ShowE("Update 5.1.0.7 Error");
                }
                if (upvr == "5.1.0.7")
                {//5.1.0.8
                    Announce("Update5.1.0.8");
                    // Links each login to a staff record by matching the login Name to the staff
                    // first name, then creates two tables. Neither CREATE uses IF NOT EXISTS, so
                    // the batch fails if either table already exists, and the version stays at
                    // 5.1.0.7.
                    if (await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `login` ADD COLUMN `staff_id` VARCHAR(20) NOT NULL AFTER `staff_power`;" +
                                    $" UPDATE `login` l, `staff_register` r SET l.`staff_id` = r.`idstaff_register` WHERE l.`Name`=r.`fname_staff`; " +
                                    $" CREATE TABLE `pelbevan_pref` ( `id` INT NOT NULL AUTO_INCREMENT, `mode` VARCHAR(45) NOT NULL, `moredetails` JSON NOT NULL, PRIMARY KEY(`id`)) ENGINE = InnoDB DEFAULT CHARACTER SET = utf8 COLLATE = utf8_bin;" +
                                    $" CREATE TABLE `jobcard` (`id` INT NOT NULL AUTO_INCREMENT, `moredetails` JSON NOT NULL, PRIMARY KEY (`id`)) ENGINE = InnoDB DEFAULT CHARACTER SET = utf8 COLLATE = utf8_bin; " +
                                    $" UPDATE `update` SET `version` = '5.1.0.8',`Date`='02-May-22'; "))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.1.0.8");
                        upvr = "5.1.0.8";
                    }
                    else
                        MessageBox2.GetService().ShowE("Update 5.1.0.8 Error");
                }
                if (upvr == "5.1.0.8")
                {//5.1.0.9
                    // Each of the four calls ensures a status column on one table, widens it with
                    // an Active default and records 5.1.0.9. addcol re-enters UpdatePelbevan after
                    // a successful write, so the second, third and fourth calls run only after the
                    // chain started by the first has returned.
                    await addcol("accounts", "status",
                    "ALTER TABLE `accounts` CHANGE COLUMN `status` `status` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL DEFAULT 'Active';",
                    "VARCHAR(45)", "", "5.1.0.9", "06-May-22", 0);
                    await addcol("customer", "status",
                   "ALTER TABLE `customer` CHANGE COLUMN `status` `status` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL DEFAULT 'Active';",
                   "VARCHAR(45)", "", "5.1.0.9", "06-May-22", 0);
                    await addcol("supplier", "status",
                   "ALTER TABLE `supplier` CHANGE COLUMN `status` `status` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL DEFAULT 'Active';",
                   "VARCHAR(45)", "", "5.1.0.9", "06-May-22", 0);
                    await addcol("staff_register", "status",
                   "ALTER TABLE `staff_register` CHANGE COLUMN `status` `status` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL DEFAULT 'Active';",
                   "VARCHAR(45)", "", "5.1.0.9", "06-May-22", 0);

                }
                if (upvr == "5.1.0.9")
                {//5.1.0.10

                    // CHANGE COLUMN names PayeeRef, so the column must already exist for this
                    // batch and its version write to succeed.
                    await addcol("", "",
                   "ALTER TABLE `expence` CHANGE COLUMN `PayeeRef` `PayeeRef` VARCHAR(250)  NOT NULL;",
                   "", "", "5.1.0.10", "10-May-22", 0);
                }
                if (upvr == "5.1.0.10")
                {
                    Announce("Update5.1.0.11");
                    // Drops and recreates staff_workflow, so any rows it held are discarded.
                    if (await PelbeVanDb.MySQLWorkAsync("DROP TABLE IF EXISTS `staff_workflow`;\r\n" +
                            "                        CREATE TABLE IF NOT EXISTS `staff_workflow` (\r\n" +
                            "                          `id` int NOT NULL AUTO_INCREMENT,\r\n" +
                            "                          `moredetails` json NOT NULL,\r\n" +
                            "                          PRIMARY KEY (`id`)\r\n" +
                            "                        ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci;" +
                            $" UPDATE `update` SET `version` = '5.1.0.11',`Date`='17-May-22'; "))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.1.0.11");
                        upvr = "5.1.0.11";
                    }
                    else
                        MessageBox2.GetService().ShowE("Update 5.1.0.11 Error");
                }
                if (upvr == "5.1.0.11")
                {//5.1.0.12
                    // Collects ALTERs only for the stocktransfer columns still missing. With all
                    // three present, sql1 stays empty and addcol sends only the version write.
                    var sql1 = "";
                    if (!await CheckMysqlCol("", "stocktransfer", "settlement"))
                    {
                        sql1 = sql1 + "ALTER TABLE `stocktransfer` ADD COLUMN `settlement` VARCHAR(45) NOT NULL;";
                    }
                    if (!await CheckMysqlCol("", "stocktransfer", "BPrice"))
                    {
                        sql1 = sql1 + "ALTER TABLE `stocktransfer` ADD COLUMN `BPrice` VARCHAR(45) NOT NULL;";
                    }
                    if (!await CheckMysqlCol("", "stocktransfer", "TotalBPrice"))
                    {
                        sql1 = sql1 + "ALTER TABLE `stocktransfer` ADD COLUMN `TotalBPrice` VARCHAR(45) NOT NULL;";
                    }
                    await addcol("", "", sql1, "", "", "5.1.0.12", "30-May-22", 0);
                }
                if (upvr == "5.1.0.12")
                {//5.2.0.0
                    string sql1 = "select * from items;";
                    UpdateVertion("5.2.0.0", sql1, "01-Jun-22");

                }
                if (upvr == "5.2.0.0")
                {//5.2.0.1
                    // Renames stocktransfer.ref to reff with a new type. CHANGE fails if ref is
                    // already gone, and then the version write in the same batch is not reached
                    // either.
                    string sql1 = "ALTER TABLE `stocktransfer` CHANGE `ref` `reff` VARCHAR(145) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL;";
                    UpdateVertion("5.2.0.1", sql1, "04-Jun-22");

                }

                if (upvr == "5.2.0.1")
                {//5.2.0.2

                    // Ensures items.SellingPriceWtax as DOUBLE, and sends the widening of
                    // stocktransfer's locref and fromd in the same batch as the version write.
                    await addcol("items", "SellingPriceWtax",
                    "ALTER TABLE `stocktransfer` CHANGE COLUMN `locref` `locref` VARCHAR(65) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ,CHANGE COLUMN `fromd` `fromd` VARCHAR(65) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ;",
                    "DOUBLE", "", "5.2.0.2", "26-Feb-22", 0);
                }
                if (upvr == "5.2.0.2" || upvr == "5.2.0.3"
                  || upvr == "5.2.0.4" || upvr == "5.2.0.5"
                             || upvr == "5.2.0.6" || upvr == "5.2.0.7")
                {//5.2.0.8
                    string sql1 = "ALTER TABLE `stocktransfer` CHANGE `ref` `reff` VARCHAR(145) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL;";
                    // The rename runs only while the old ref column still exists; otherwise sql1
                    // is cleared and the step writes only the version.
                    if (!await CheckMysqlCol("", "stocktransfer", "ref"))
                        sql1 = "";
                    UpdateVertion("5.2.0.8", sql1, "02-July-22");


                }
                if (upvr == "5.2.0.8")
                {//5.2.0.9
                    // A fixed-id account inserted with INSERT IGNORE, so a second run leaves the
                    // existing row alone.
                    await addcol("", "", "INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`taxble`,`TaxRegNo`,`OpDate`) VALUES('-5', 'Local Purchase', 'Local Purchase', '6', '', '', '', '46', 'False', '', '0001-01-01');", "", "", "5.2.0.9", "11-07-2022", 0);
                }
                if (upvr == "5.2.0.9")
                {//5.2.0.10
                    // Adds powers.moredetails after status; the ALTER has no guard, so it fails if
                    // the column already exists.
                    await addcol("", "", "ALTER TABLE `powers` ADD COLUMN `moredetails` JSON NOT NULL AFTER `status`;", "", "", "5.2.0.10", "13-07-2022", 0);
                }
                if (upvr == "5.2.0.10")
                {//5.2.0.11
                    // sycdown is created without IF NOT EXISTS, and the two ALTERs have no guard.
                    // All four statements run in one batch with the version write.
                    string sql1 = " CREATE TABLE `sycdown` ( `id` int NOT NULL AUTO_INCREMENT, `query` longtext CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL, `system_id` varchar(150) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL, `time` datetime NOT NULL, `user` varchar(45) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL, `status` varchar(45) COLLATE utf8_unicode_ci NOT NULL, `ltime` datetime NOT NULL, PRIMARY KEY (`id`)) ENGINE=InnoDB AUTO_INCREMENT=11 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci; ";
                    sql1 += " DROP TABLE IF EXISTS `syc1`; ";
                    sql1 += " ALTER TABLE `stocktransfer` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    sql1 += " ALTER TABLE `category` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.11", "29-07-2022", 0);
                }
                if (upvr == "5.2.0.11")
                {//5.2.0.12
                    // Narrows or widens items.plu to VARCHAR(15) NOT NULL.
                    string sql1 = " ALTER TABLE `items` CHANGE COLUMN `plu` `plu` VARCHAR(15) NOT NULL ; ";
                    await addcol("", "", sql1, "", "", "5.2.0.12", "01-08-2022", 0);
                }
                if (upvr == "5.2.0.12")
                {//5.2.0.13
                    // Three unguarded ADD COLUMNs in one batch; an existing moredetails on any of
                    // them fails the batch before the version write.
                    string sql1 = " ALTER TABLE `accounts` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    sql1 += " ALTER TABLE `supplier` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    sql1 += " ALTER TABLE `customer` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.13", "03-08-2022", 0);
                }
                if (upvr == "5.2.0.13")
                {//5.2.0.14
                    // Ensures journal.moredetails as JSON through addcol's column check.
                    await addcol("journal", "moredetails", "", "JSON",
                     "", "5.2.0.14", "05-08-2022", 0);
                }
                if (upvr == "5.2.0.14")
                {//5.2.0.15               
                    // Ensures preproduction.moredetails before its back-fill below writes into it.
                    await addcol("preproduction", "moredetails", "", "JSON",
                      "", "5.2.0.15", "08-08-2022", 0);
                    // AddMoreToPrevProduction's task is not awaited. It starts only after addcol
                    // has returned, which is after the rest of the chain has already run in the
                    // recursive call.
                    AddMoreToPrevProduction();
                }
                // Entered only when the stored version reads exactly 5.2.0.17.
                if (upvr == "5.2.0.17")
                {//5.2.0.18
                    // Adds an auto-increment, unique id as category's first column; MySQL numbers
                    // the existing rows as the column is added.
                    string sql1 = " ALTER TABLE `category` ADD COLUMN `id` INT AUTO_INCREMENT UNIQUE FIRST; ";
                    await addcol("", "", sql1, "", "", "5.2.0.18", "14-09-2022", 0);
                }

                if (upvr == "5.2.0.18")
                {//5.2.0.19
                    // Adds userlog.moredetails after the userlog column.
                    string sql1 = " ALTER TABLE `userlog` ADD COLUMN `moredetails` JSON NOT NULL AFTER `userlog`;";
                    await addcol("", "", sql1, "", "", "5.2.0.19", "17-09-2022", 0);
                }
                if (upvr == "5.2.0.21")
                {//5.2.0.22
                    // Gives InvoiceNo on the four invoice tables one type and collation,
                    // VARCHAR(45) utf8 utf8_unicode_ci, all in one batch.
                    string sql1 = "ALTER TABLE `sales_items` CHANGE COLUMN `InvoiceNo` `InvoiceNo` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";
                    sql1 += "ALTER TABLE `sales_items_temp` CHANGE COLUMN `InvoiceNo` `InvoiceNo` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";
                    sql1 += "ALTER TABLE `orders` CHANGE COLUMN `InvoiceNo` `InvoiceNo` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";
                    sql1 += "ALTER TABLE `estimate` CHANGE COLUMN `InvoiceNo` `InvoiceNo` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";
                    await addcol("", "", sql1, "", "", "5.2.0.22", "28-10-2022", 0);
                }
                if (upvr == "5.2.0.22")
                {//5.2.0.23
                    // Adds agent.moredetails, unguarded.
                    string sql1 = "ALTER TABLE `agent` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.23", "29-11-2022", 0);
                }
                if (upvr == "5.2.0.23")
                {//5.2.0.24
                    // Redefines journal's ac and ParticulerId as VARCHAR(45) utf8 in one ALTER.
                    string sql1 = "ALTER TABLE `journal` CHANGE COLUMN `ac` `ac` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL , CHANGE COLUMN `ParticulerId` `ParticulerId` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";
                    await addcol("", "", sql1, "", "", "5.2.0.24", "12-12-2022", 0);
                }
                if (upvr == "5.2.0.24")
                {//5.2.0.25
                    // Adds inventory.moredetails, unguarded.
                    string sql1 = "ALTER TABLE `inventory` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.25", "16-12-2022", 0);
                }
                if (upvr == "5.2.0.25")
                {//5.2.0.26    
                    // Turns accounts.id into VARCHAR(45); existing numeric ids keep their text
                    // form, such as -3 becoming '-3'.
                    string sql1 = "ALTER TABLE `accounts` CHANGE COLUMN `id` `id` VARCHAR(45) NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.26", "27-12-2022", 0);
                }
                if (upvr == "5.2.0.26")
                {//5.2.0.27    
                    // Adds staff_attendance.moredetails, unguarded.
                    string sql1 = "ALTER TABLE `staff_attendance` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.27", "05-01-2023", 0);
                }
                if (upvr == "5.2.0.27")
                {//5.2.0.28    
                    string sql1 = "ALTER TABLE `opening` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    // opening.moredetails and daily_closing.mode are added in the same batch as
                    // the version write.
                    sql1 += "ALTER TABLE `daily_closing` ADD COLUMN `mode` VARCHAR(45) NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.28", "01-04-2023", 0);
                }
                if (upvr == "5.2.0.28")
                {//5.2.0.29    
                    // Neither table uses IF NOT EXISTS, so the step fails if either table already
                    // exists.
                    string sql1 = "CREATE TABLE `itemvariant` (  `id` INT NOT NULL AUTO_INCREMENT,  `mode` VARCHAR(45) NOT NULL,  `refno` VARCHAR(45) NOT NULL,  `moredetails` JSON NOT NULL,  PRIMARY KEY (`id`)); ";
                    sql1 += "CREATE TABLE `stocktransferv2` (  `id` INT NOT NULL AUTO_INCREMENT,  `mode` VARCHAR(45) NOT NULL,  `moredetails` JSON NOT NULL,   PRIMARY KEY (`id`)); ";
                    await addcol("", "", sql1, "", "", "5.2.0.29", "12-05-2023", 0);
                }
                if (upvr == "5.2.0.29")
                {//5.2.0.30    
                    // Unlike most moredetails columns here, lpo.moredetails allows NULL.
                    string sql1 = "ALTER TABLE `lpo` ADD COLUMN `moredetails` JSON NULL;";
                    await addcol("", "", sql1, "", "", "5.2.0.30", "19-08-2023", 0);
                }
                if (upvr == "5.2.0.30")
                {//5.2.0.31    
                    // Creates the purchase requisition table keyed by slno.
                    string sql1 = "CREATE TABLE `purchaserequesition` ( `slno` INT NOT NULL AUTO_INCREMENT, `Date` DATE NOT NULL, `PurchaseReqNo` VARCHAR(250) NOT NULL, `uid` VARCHAR(100) NOT NULL, `Itemname` VARCHAR(500) NOT NULL, `Qty` DOUBLE NOT NULL, `moredetails` JSON NULL, PRIMARY KEY (`slno`));";
                    await addcol("", "", sql1, "", "", "5.2.0.31", "17-11-2023", 0);
                }
                if (upvr == "5.2.0.31")
                {//5.2.0.32    
                    // Adds customergroup's orderID and moredetails in one ALTER.
                    string sql1 = "ALTER TABLE `customergroup` ADD COLUMN `orderID` INT NOT NULL , ADD COLUMN `moredetails` JSON NOT NULL ;";
                    await addcol("", "", sql1, "", "", "5.2.0.32", "01-12-2023", 0);
                }
                if (upvr == "5.2.0.32")
                {//5.2.0.33
                    string sql1 = "ALTER TABLE `location` ADD COLUMN `moredetails` JSON NOT NULL AFTER `xxx`;";
                    await addcol("", "", sql1, "", "", "5.2.0.33", "27-12-2023", 0);
                }
                if (upvr == "5.2.0.33")
                {//5.2.0.34
                    // Identifiers are unquoted here; they are plain names, so MySQL accepts them
                    // without backquotes.
                    string sql1 = "ALTER TABLE maincat ADD COLUMN moredetails JSON NOT NULL AFTER main;";
                    await addcol("", "", sql1, "", "", "5.2.0.34", "02-05-2024", 0);
                }
                if (upvr == "5.2.0.34")
                {//5.2.0.35
                    // Adds agentac.Date first, then moredetails after it, in one ALTER, so the
                    // AFTER Date clause can refer to the column just added.
                    string sql1 = "ALTER TABLE `agentac` ADD COLUMN `Date` DATE NOT NULL AFTER `TotalAmount`, ADD COLUMN `moredetails` JSON NOT NULL AFTER `Date`; ";
                    await addcol("", "", sql1, "", "", "5.2.0.35", "15-05-2024", 0);
                }
                if (upvr == "5.2.0.35")
                {//5.2.0.36
                    // Makes agentac.id auto-increment; the column must already be a key for MySQL
                    // to accept AUTO_INCREMENT.
                    string sql1 = "ALTER TABLE `agentac` CHANGE COLUMN `id` `id` INT NOT NULL AUTO_INCREMENT; ";
                    await addcol("", "", sql1, "", "", "5.2.0.36", "16-05-2024", 0);
                }
                if (upvr == "5.2.0.36")
                {//5.2.0.37
                    // Five lpo columns are added in one unguarded ALTER.
                    string sql1 = "ALTER TABLE `lpo` ADD COLUMN `SupplierId` VARCHAR(45) NOT NULL, ADD COLUMN `mrp` DOUBLE NOT NULL, ADD COLUMN `itemDiscount` DOUBLE NOT NULL, ADD COLUMN `free` DOUBLE NOT NULL, ADD COLUMN `Notes` VARCHAR(50) NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.37", "28-05-2024", 0);
                }
                if (upvr == "5.2.0.37")
                {//5.2.0.38
                    // Drops goodsreceipt and recreates it with a new layout, so every row in it is
                    // discarded. The new table has no primary key.
                    string sql1 = "DROP TABLE `goodsreceipt`; CREATE TABLE goodsreceipt  (account VARCHAR(255) NOT NULL, Additional DOUBLE NOT NULL, Alias VARCHAR(255) NOT NULL, BillNo VARCHAR(255) NOT NULL, Cess DOUBLE NOT NULL, Date DATE NOT NULL, \r\n" +
                                  "DDate DATE NOT NULL, Discount DOUBLE NOT NULL, exp DATE NOT NULL, intersate VARCHAR(255) NOT NULL, InvId INT NOT NULL, ItemBuyingPrice DOUBLE NOT NULL, ItemBuyingPricectn DOUBLE NOT NULL, Itemname VARCHAR(500) NOT NULL, \r\n" +
                                  "ItemSellingPrice DOUBLE NOT NULL, ItemSellingPricectn DOUBLE NOT NULL, mfg DATE NOT NULL, Qty DOUBLE NOT NULL, SDate DATE NOT NULL, slno INT NOT NULL, Supplier VARCHAR(255) NOT NULL, Tax DOUBLE NOT NULL, TotalPrice DOUBLE NOT NULL, \r\n" +
                                  "Tx VARCHAR(255) NOT NULL, uid VARCHAR(255) NOT NULL, moredetails JSON NOT NULL, SupplierId VARCHAR(255) NOT NULL, mrp DOUBLE NOT NULL, itemDiscount DOUBLE NOT NULL, free DOUBLE NOT NULL, Notes VARCHAR(400) NOT NULL); ";
                    await addcol("", "", sql1, "", "", "5.2.0.38", "06-09-2024", 0);
                }
                if (upvr == "5.2.0.38")
                {//5.2.0.39
                    // Creates centralsyncactivity without IF NOT EXISTS.
                    string sql1 = "CREATE TABLE centralsyncactivity (id INT NOT NULL AUTO_INCREMENT, sync_id INT NOT NULL , sincamob_id VARCHAR(20) NOT NULL, sincamob_name VARCHAR(100) NOT NULL, sincamob_branch_id VARCHAR(50) NOT NULL, central_sync_id VARCHAR(20) NOT NULL, \r\n" +
                        "central_table VARCHAR(30) NOT NULL, sync_mode VARCHAR(50) NOT NULL, sync_data JSON NOT NULL, sync_time DATETIME NOT NULL, user VARCHAR(20) NOT NULL, status VARCHAR(20) NOT NULL, status_change DATETIME NOT NULL, PRIMARY KEY (id) ); ";
                    await addcol("", "", sql1, "", "", "5.2.0.39", "24-10-2024", 0);
                }
                if (upvr == "5.2.0.39")
                {//5.2.0.40
                    // Adds a unique index on stocktransfer.id and drops index2 in the same ALTER,
                    // so the table keeps an index on id throughout.
                    string sql1 = "ALTER TABLE `stocktransfer` ADD UNIQUE INDEX `id_UNIQUE` (`id` ASC) VISIBLE, DROP INDEX `index2` ; ";
                    await addcol("", "", sql1, "", "", "5.2.0.40", "28-10-2024", 0);
                }
                if (upvr == "5.2.0.40")
                {//5.2.0.41
                    // location loses xxx and xx and gains status in one ALTER, after stocktransfer
                    // gets loc_id.
                    string sql1 = "ALTER TABLE `stocktransfer` ADD COLUMN `loc_id` VARCHAR(45) NOT NULL AFTER `quantity`; \r\n" +
                                "ALTER TABLE `location` DROP COLUMN `xxx`, DROP COLUMN `xx`,ADD COLUMN `status` VARCHAR(45) NOT NULL AFTER `moredetails`;";
                    await addcol("", "", sql1, "", "", "5.2.0.41", "01-11-2024", 0);
                }
                if (upvr == "5.2.0.41")
                {//5.2.0.42
                    string sql1 = "ALTER TABLE `invoiceno` ADD COLUMN `intrabranch` INT NOT NULL AFTER `invoicenoOrder`;";
                    // addcol returns false when the plain ALTER batch fails, for example because
                    // intrabranch already exists; no recursion has happened in that case. The
                    // retry wraps the ADD in an INFORMATION_SCHEMA check and runs a SELECT when
                    // the column is present, so its version write can go through.
                    if (await addcol("", "", sql1, "", "", "5.2.0.42", "09-11-2024", 0) == false)
                    {
                        sql1 = "SET @col := (SELECT COUNT(*) " +
                        " FROM INFORMATION_SCHEMA.COLUMNS " +
                        " WHERE TABLE_SCHEMA = DATABASE() " +
                        " AND TABLE_NAME = 'invoiceno' " +
                        " AND COLUMN_NAME = 'intrabranch'); " +
                        "SET @stmt := IF(@col = 0, " +
                        " 'ALTER TABLE `invoiceno` ADD COLUMN `intrabranch` INT NOT NULL AFTER `invoicenoOrder`', " +
                        " 'SELECT \"Column already exists\"'); " +
                        "PREPARE stmt FROM @stmt; " +
                        "EXECUTE stmt; " +
                        "DEALLOCATE PREPARE stmt;";
                        await addcol("", "", sql1, "", "", "5.2.0.42", "09-11-2024", 0);
                    }
                }

                if (upvr == "5.2.0.42")
                {//5.2.0.43
                    string sql1 = "ALTER TABLE `invoiceno` ADD COLUMN `interbranch` INT NOT NULL AFTER `invoicenoOrder`; \r\nALTER TABLE  `sales_items` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; \r\nALTER TABLE  `sales_items_temp` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; \r\nALTER TABLE  `estimate` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; \r\nALTER TABLE  `orders` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ;";
                    // On failure the fallback repeats each change behind its own check.
                    // interbranch is added only if it is absent, and invoicetype is altered only
                    // where its character set is not utf8 and, in the same condition, its
                    // collation is not utf8_unicode_ci.
                    if (await addcol("", "", sql1, "", "", "5.2.0.43", "13-11-2024", 0) == false)
                    {
                        sql1 = "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS  WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND COLUMN_NAME = 'interbranch');" +
                            "SET @stmt := IF(@col = 0, 'ALTER TABLE `invoiceno` ADD COLUMN `interbranch` INT NOT NULL AFTER `invoicenoOrder`', 'SELECT \"Column interbranch already exists in invoiceno\"'); PREPARE stmt FROM @stmt; EXECUTE stmt; DEALLOCATE PREPARE stmt;" +
                            "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items' AND COLUMN_NAME = 'invoicetype' AND CHARACTER_SET_NAME != 'utf8' AND COLLATION_NAME != 'utf8_unicode_ci'); " +
                            "SET @stmt := IF(@col > 0, 'ALTER TABLE `sales_items` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL', 'SELECT \"Column invoicetype already has correct collation in sales_items\"'); PREPARE stmt FROM @stmt;EXECUTE stmt;DEALLOCATE PREPARE stmt; " +
                            "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items_temp' AND COLUMN_NAME = 'invoicetype' AND CHARACTER_SET_NAME != 'utf8' AND COLLATION_NAME != 'utf8_unicode_ci'); " +
                            "SET @stmt := IF(@col > 0, 'ALTER TABLE `sales_items_temp` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL', 'SELECT \"Column invoicetype already has correct collation in sales_items_temp\"'); PREPARE stmt FROM @stmt;EXECUTE stmt;DEALLOCATE PREPARE stmt; " +
                            "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'estimate' AND COLUMN_NAME = 'invoicetype' AND CHARACTER_SET_NAME != 'utf8' AND COLLATION_NAME != 'utf8_unicode_ci'); " +
                            "SET @stmt := IF(@col > 0, 'ALTER TABLE `estimate` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL', 'SELECT \"Column invoicetype already has correct collation in estimate\"'); PREPARE stmt FROM @stmt;EXECUTE stmt;DEALLOCATE PREPARE stmt;" +
                            "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'orders' AND COLUMN_NAME = 'invoicetype' AND CHARACTER_SET_NAME != 'utf8' AND COLLATION_NAME != 'utf8_unicode_ci');" +
                            "SET @stmt := IF(@col > 0, 'ALTER TABLE `orders` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL', 'SELECT \"Column invoicetype already has correct collation in orders\"'); PREPARE stmt FROM @stmt;EXECUTE stmt;DEALLOCATE PREPARE stmt;";
                        await addcol("", "", sql1, "", "", "5.2.0.43", "13-11-2024", 0);
                    }
                }
                if (upvr == "5.2.0.43")
                {//5.2.0.44
                    // stock_actual and stock_forecast are stored generated columns that MySQL
                    // recomputes on every write. With stock_in 10, stock_out 3, stock_in_hold 5
                    // and stock_out_hold 2, stock_actual is 7 and stock_forecast is 10.
                    string sql1 = @"CREATE TABLE `stock_available` (
						uid VARCHAR(36) NOT NULL, 
						loc_id VARCHAR(36) NOT NULL, 
						variant_id VARCHAR(36) NOT NULL, 
						batch_id VARCHAR(36) NOT NULL, 
						stock_in DOUBLE NOT NULL DEFAULT 0, 
						stock_out DOUBLE NOT NULL DEFAULT 0, 
						stock_actual DOUBLE AS (stock_in - stock_out) STORED, 
						stock_in_hold DOUBLE NOT NULL DEFAULT 0, 
						stock_out_hold DOUBLE NOT NULL DEFAULT 0, 
						stock_forecast DOUBLE AS (stock_actual + stock_in_hold - stock_out_hold) STORED, 
						last_updated VARCHAR(11), 
						PRIMARY KEY (uid, loc_id, variant_id, batch_id), 
						INDEX idx_stock (loc_id, variant_id, batch_id) ); 
					CREATE TABLE `batches` ( 
						`id` INT NOT NULL AUTO_INCREMENT, 
						`batch_id` VARCHAR(36) NOT NULL, 
						`uid` INT NOT NULL, 
						`ref_no` VARCHAR(45) NOT NULL, 
						`table_name` VARCHAR(45) NOT NULL, 
						`mode` VARCHAR(45) NOT NULL, 
						`batchno` VARCHAR(45) NOT NULL, 
						`mfg` DATETIME NULL, 
						`exp` DATETIME NULL, 
						`stockin` DOUBLE NOT NULL DEFAULT 0, 
						`stockout` DOUBLE NOT NULL DEFAULT 0, 
						`status` VARCHAR(20) NOT NULL, 
					PRIMARY KEY (`id`)); ";

                    // Both tables are created in one batch with the version write. Neither CREATE
                    // uses IF NOT EXISTS, so an existing table fails the step.
                    await addcol("", "", sql1, "", "", "5.2.0.44", "18-03-2025", 0);

                }
                if (upvr == "5.2.0.44")
                {//5.2.0.45
                    // Every DROP uses IF EXISTS, so tables already gone do not fail the batch.
                    string sql1 = @"DROP TABLE IF EXISTS `sincamenus`; DROP TABLE IF EXISTS `active`; DROP TABLE IF EXISTS `addkit_items`; DROP TABLE IF EXISTS `buyget`; DROP TABLE IF EXISTS `damageadd`; DROP TABLE IF EXISTS `giftcard`; DROP TABLE IF EXISTS `kitadd`; DROP TABLE IF EXISTS `remortebarcode`; DROP TABLE IF EXISTS `updatetable`;  ";

                    await addcol("", "", sql1, "", "", "5.2.0.45", "19-03-2025", 0);
                }
                if (upvr == "5.2.0.45")
                {//5.2.0.46
                    // Adds inventory.Mode, which the next step fills.
                    string sql1 = @"ALTER TABLE inventory 
ADD COLUMN Mode VARCHAR(45) NOT NULL AFTER moredetails; ";

                    await addcol("", "", sql1, "", "", "5.2.0.46", "20-03-2025", 0);
                }
                if (upvr == "5.2.0.46")
                {//5.2.0.47
                    // Classifies existing inventory rows into Mode by their Ref text, with each
                    // group of spelling variants mapping to one value. The Damage rule runs last
                    // and matches on Supplier and BillNo, so it overrides any earlier assignment
                    // for those rows.
                    string sql1 = @"
UPDATE inventory SET `Mode` = 'OpeningStock' WHERE `Ref` IN ('OpeningStock', 'Opening Stock', 'OpenStock', 'Open Stock'); 
UPDATE inventory SET `Mode` = 'Purchase' WHERE `Ref` IN ('v2', ''); 
UPDATE inventory SET `Mode` = 'Return' WHERE `Ref` IN ('Return', 'return');
UPDATE inventory SET `Mode` = 'StockAdjustment' WHERE `Ref` IN ('Stock Adjustment', 'stock adjustment','StockAdjustment');
UPDATE inventory SET `Mode` = 'Damage' WHERE `Supplier` = 'Damage' AND `BillNo` = 'Damage'; ";

                    await addcol("", "", sql1, "", "", "5.2.0.47", "26-03-2025", 0);
                }
                if (upvr == "5.2.0.47")
                {//5.2.0.48
                    // Runs PelbeVanItemHelper.InitializeStockAvailable before the version is
                    // written. addcol carries no SQL here, so it sends only the version write and
                    // then recurses.
                    await PelbeVanItemHelper.InitializeStockAvailable();
                    await addcol("", "", "", "", "", "5.2.0.48", "27-05-2025", 0);
                }
                if (upvr == "5.2.0.48")
                {//5.2.0.49
                    // Adds per-document counters to invoiceno with their starting defaults, then
                    // InvNo to inventory, goodsreceipt and lpo. Each AFTER clause names the column
                    // added just before it in the same ALTER, so the order of the clauses matters.
                    string sql1 = @"ALTER TABLE `invoiceno` ADD COLUMN `purchase` INT NOT NULL DEFAULT 10000 AFTER `intrabranch`, ADD COLUMN `debitnote` INT NOT NULL DEFAULT 100000 AFTER `purchase`, ADD COLUMN `stockadjust` INT NOT NULL DEFAULT 100000 AFTER `debitnote`, ADD COLUMN `damage` INT NOT NULL DEFAULT 100000 AFTER `stockadjust`, ADD COLUMN `lpo` INT NOT NULL DEFAULT 100000 AFTER `damage`,ADD COLUMN `goodsreceipt` INT NOT NULL DEFAULT 100000 AFTER `lpo`; ALTER TABLE `inventory` ADD COLUMN `InvNo` VARCHAR(45) NOT NULL AFTER `BillNo`;ALTER TABLE `goodsreceipt` ADD COLUMN `InvNo` VARCHAR(45) NOT NULL AFTER `BillNo`;ALTER TABLE `lpo` ADD COLUMN `InvNo` VARCHAR(45) NOT NULL AFTER `BillNo`;";
                    await addcol("", "", sql1, "", "", "5.2.0.49", "10-06-2025", 0);
                }
                if (upvr == "5.2.0.49")
                {//5.2.0.50
                    // Copies the existing InvId into the new InvNo on all three tables, so the
                    // text column starts with the same numbers.
                    string sql1 = @"UPDATE `inventory` SET `InvNo` = `InvId`; UPDATE `goodsreceipt` SET `InvNo` = `InvId`; UPDATE `lpo` SET `InvNo` = `InvId`; ";
                    await addcol("", "", sql1, "", "", "5.2.0.50", "10-06-2025", 0);
                }

                if (upvr == "5.2.0.50")
                {//5.2.0.51
                    // min_build is added in the same batch as the version write that sets it
                    // (minBuild 1), and ahead of it, so the column exists when the UPDATE names
                    // it. Existing items get the fixed last_updated default.
                    string sql1 = @"ALTER TABLE `items` ADD COLUMN `last_updated` VARCHAR(11) NOT NULL DEFAULT '1577836800' AFTER `verify`;" +
                    $"ALTER TABLE `update` ADD COLUMN `min_build` INT NOT NULL AFTER `version`; ";
                    await addcol("", "", sql1, "", "", "5.2.0.51", "26-06-2025", 1);
                }
                if (upvr == "5.2.0.51")
                {//5.2.0.52
                    string sql1 = @"INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`taxble`,`TaxRegNo`,`OpDate`) VALUES('-8', 'Discount Allowed', 'Discount Allowed', '14', '', '', '', '143', 'False', '', '0001-01-01'),('-9', 'Discount Received', 'Discount Received', '12', '', '', '', '110', 'False', '', '0001-01-01');";
                    // Two account rows in one INSERT IGNORE. From this step on, each addcol call
                    // passes a minimum build, which is written to min_build with the version.
                    await addcol("", "", sql1, "", "", "5.2.0.52", "10-07-2025", 2);
                }
                if (upvr == "5.2.0.52")
                {//5.2.0.53
                    // Turns the Date columns of inventory, lpo and goodsreceipt into DATETIME;
                    // existing dates get a midnight time.
                    string sql1 = @"ALTER TABLE `inventory` CHANGE COLUMN `Date` `Date` DATETIME NOT NULL ;ALTER TABLE `lpo` CHANGE COLUMN `Date` `Date` DATETIME NOT NULL ;ALTER TABLE `goodsreceipt` CHANGE COLUMN `Date` `Date` DATETIME NOT NULL ;";
                    await addcol("", "", sql1, "", "", "5.2.0.53", "06-08-2025", 3);
                }
                if (upvr == "5.2.0.53")
                {//5.2.0.54
                    String sql1 = "";
                    // The production counter is added only when missing; with it present, the step
                    // writes only the version with min_build 4.
                    if (!await CheckMysqlCol("", "invoiceno", "production"))
                    {
                        sql1 = "ALTER TABLE `invoiceno` ADD COLUMN `production` INT NOT NULL DEFAULT 1000 AFTER `goodsreceipt`; ";
                    }
                    await addcol("", "", sql1, "", "", "5.2.0.54", "13-11-2025", 4);
                }
                if (upvr == "5.2.0.54")
                {//5.2.0.55
                    // The date change is always sent; the two columns are appended only when
                    // absent.
                    String sql1 = "ALTER TABLE `preproduction` CHANGE COLUMN `date` `date` DATETIME NOT NULL ; ";
                    if (!await CheckMysqlCol("", "preproduction", "production_id"))
                    {
                        sql1 = sql1 + "ALTER TABLE `preproduction` ADD COLUMN `production_id` VARCHAR(20) NOT NULL AFTER `date`; ";
                    }
                    if (!await CheckMysqlCol("", "preproduction", "status"))
                    {
                        sql1 = sql1 + "ALTER TABLE `preproduction` ADD COLUMN `status` VARCHAR(20) NOT NULL AFTER `moredetails`; ";
                    }
                    await addcol("", "", sql1, "", "", "5.2.0.55", "28-11-2025", 5);
                    // The back-fill task is started but not awaited. It starts only after addcol
                    // has returned from the rest of the chain, and its errors are shown by its own
                    // catch.
                    _ = MoveProductionIdToNewColumn();


                }
                if (upvr == "5.2.0.55")
                {//5.2.0.56
                    // log_v defaults to 'v1', so every existing login is marked as not yet
                    // converted, which is the filter EncryptLoginPasswords reads.
                    String sql1 = "ALTER TABLE `login` ADD COLUMN `sincamob_id` INT NULL AFTER `phoneNo`, ADD COLUMN `log_v` VARCHAR(45) NOT NULL DEFAULT 'v1' AFTER `sincamob_id`, ADD COLUMN `moredetails` JSON NOT NULL AFTER `log_v`; ";
                    await addcol("", "", sql1, "", "", "5.2.0.56", "19-01-2026", 6);
                    // Like the production back-fill, this task starts after the recursive chain
                    // inside addcol has finished, and it is not awaited.
                    _ = EncryptLoginPasswords();
                }
                if (upvr == "5.2.0.56")
                {//5.2.0.57
                    // Turns estimate.Disc into VARCHAR(50).
                    String sql1 = "ALTER TABLE `estimate` CHANGE COLUMN `Disc` `Disc` VARCHAR(50) NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.57", "07-02-2026", 7);
                }
                if (upvr == "5.2.0.57")
                {//5.2.0.58
                    // Creates the shift table with IF NOT EXISTS and inserts one default shift
                    // row.
                    String sql1 = @"
CREATE TABLE IF NOT EXISTS `shift_master` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `name` VARCHAR(100) NOT NULL,
  `start_time` TIME NOT NULL DEFAULT '09:00:00',
  `end_time` TIME NOT NULL DEFAULT '18:00:00',
  `break_minutes` INT NOT NULL DEFAULT 60,
  `is_overnight` TINYINT(1) NOT NULL DEFAULT 0,
  `work_days` VARCHAR(100) NOT NULL DEFAULT 'Mon,Tue,Wed,Thu,Fri',
  `status` VARCHAR(20) NOT NULL DEFAULT 'Active',
  `moredetails` JSON
);
INSERT IGNORE INTO `shift_master` (`name`,`start_time`,`end_time`,`break_minutes`,`work_days`) VALUES ('General Shift','09:00:00','18:00:00',60,'Mon,Tue,Wed,Thu,Fri');
";
                    await addcol("", "", sql1, "", "", "5.2.0.58", "22-03-2026", 8);
                }
                if (upvr == "5.2.0.58")
                {//5.2.0.59
                    // Creates staff_wage_config; its staff_id starts as INT and is redefined as
                    // VARCHAR(45) in step 5.2.0.69.
                    String sql1 = @"
CREATE TABLE IF NOT EXISTS `staff_wage_config` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `staff_id` INT NOT NULL,
  `wage_type` VARCHAR(30) NOT NULL DEFAULT 'Monthly',
  `rate` DOUBLE NOT NULL DEFAULT 0,
  `overtime_rate` DOUBLE NOT NULL DEFAULT 0,
  `overtime_multiplier` DOUBLE NOT NULL DEFAULT 1.5,
  `effective_from` DATE NOT NULL,
  `effective_to` DATE,
  `moredetails` JSON
);
";
                    await addcol("", "", sql1, "", "", "5.2.0.59", "22-03-2026", 9);
                }
                if (upvr == "5.2.0.59")
                {//5.2.0.60
                    String sql1 = "";
                    // Each attendance column is added only when missing, so the batch contains
                    // only what this database still lacks.
                    if (!await CheckMysqlCol("", "staff_attendance", "staff_id"))
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `staff_id` INT NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "att_date"))
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `att_date` DATE; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "shift_id"))
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `shift_id` INT NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "overtime_minutes"))
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `overtime_minutes` INT NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "late_minutes"))
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `late_minutes` INT NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "att_source"))
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `att_source` VARCHAR(30) NOT NULL DEFAULT 'Manual'; ";
                    await addcol("", "", sql1, "", "", "5.2.0.60", "22-03-2026", 10);
                }
                if (upvr == "5.2.0.60") // account_balance — current + forecasted closing balance
                {
                    String sql1 = @"
CREATE TABLE `account_balance` (
  `acc_id` VARCHAR(36) NOT NULL,
  `cost_centre` VARCHAR(128) NOT NULL DEFAULT '',
  `loc_id` VARCHAR(65) NOT NULL DEFAULT '',
  `debit_total` DOUBLE NOT NULL DEFAULT 0,
  `credit_total` DOUBLE NOT NULL DEFAULT 0,
  `current_balance` DOUBLE AS (`debit_total` - `credit_total`) STORED,
  `forecast_debit` DOUBLE NOT NULL DEFAULT 0,
  `forecast_credit` DOUBLE NOT NULL DEFAULT 0,
  `forecasted_balance` DOUBLE AS (`current_balance` + `forecast_debit` - `forecast_credit`) STORED,
  `next_recheck_epoch` VARCHAR(20) NOT NULL DEFAULT '',
  `last_updated` VARCHAR(11) NOT NULL DEFAULT '',
  PRIMARY KEY (`acc_id`, `cost_centre`, `loc_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci;
";
                    // The table's balances are stored generated columns. Debit 500 and credit 200
                    // give a current balance of 300, and forecast debit 50 with forecast credit
                    // 120 give a forecasted balance of 230. This block records 5.2.0.61.
                    await addcol("", "", sql1, "", "", "5.2.0.61", "29-03-2026", 11);
                    // The first fill runs after addcol returns, which is after the rest of the
                    // chain, whatever addcol returned. A failure is shown but does not undo the
                    // version write.
                    try
                    {
                        // One-time first population from the existing trial balance.
                        await PelbeVanAccountBalanceHelper.ResetTotalAccountBalanceFromTrialBalanceAsync();
                    }
                    catch (Exception exInit)
                    {
                        MessageBox2.GetService().ShowE("account_balance initial fill failed: " + exInit.Message);
                    }
                }
                if (upvr == "5.2.0.61")
                {
                    // Date and invoice-number indexes on sales_items, estimate, orders, and a lookup
                    // index on moredetails.
                    String sql1 = @"
SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items' AND INDEX_NAME = 'idx_sales_items_date');
SET @s := IF(@cnt = 0, 'ALTER TABLE `sales_items` ADD INDEX `idx_sales_items_date` (`Date`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'estimate' AND INDEX_NAME = 'idx_estimate_date');
SET @s := IF(@cnt = 0, 'ALTER TABLE `estimate` ADD INDEX `idx_estimate_date` (`Date`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'orders' AND INDEX_NAME = 'idx_orders_date');
SET @s := IF(@cnt = 0, 'ALTER TABLE `orders` ADD INDEX `idx_orders_date` (`Date`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'moredetails' AND INDEX_NAME = 'idx_moredetails_lookup');
SET @s := IF(@cnt = 0, 'ALTER TABLE `moredetails` ADD INDEX `idx_moredetails_lookup` (`Table`, `RefNo`, `mode`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items' AND INDEX_NAME = 'idx_sales_items_invoiceno');
SET @s := IF(@cnt = 0, 'ALTER TABLE `sales_items` ADD INDEX `idx_sales_items_invoiceno` (`InvoiceNo`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'estimate' AND INDEX_NAME = 'idx_estimate_invoiceno');
SET @s := IF(@cnt = 0, 'ALTER TABLE `estimate` ADD INDEX `idx_estimate_invoiceno` (`InvoiceNo`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'orders' AND INDEX_NAME = 'idx_orders_invoiceno');
SET @s := IF(@cnt = 0, 'ALTER TABLE `orders` ADD INDEX `idx_orders_invoiceno` (`InvoiceNo`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;
";
                    // Each index is created through a prepared statement only when
                    // INFORMATION_SCHEMA.STATISTICS lists no index of that name. Sending the batch
                    // again adds nothing and does not fail on a duplicate name.
                    await addcol("", "", sql1, "", "", "5.2.0.62", "10-04-2026", 12);
                }
                // The dedupe keeps the newest row per singleton mode. With rows of one mode at ids
                // 3, 8 and 12, rows 3 and 8 each find a larger p2 and are deleted, while 12
                // survives.
                if (upvr == "5.2.0.62")
                {
                    // Dedupes singleton pelbevan_pref rows, drops redundant indexes, adds lookup indexes
                    // and compacts pelbevan_pref ids.
                    String sql1 = @"
-- 1. Dedupe pelbevan_pref for singleton modes. List-style modes (LeadSource,
--    LeadStatus, ComplaintStatus, CustomerReg, jobcard, Cost Centre)
--    legitimately carry multiple rows with the same mode value keyed by id
--    (or moredetails->>'$.idx'), so they are excluded here.
--    BusinessCategory and ProfessionCatogery look list-style by name but are
--    actually stored as a single row containing a JSON list, so they are
--    deduped as singletons.
DELETE p1 FROM `pelbevan_pref` p1
INNER JOIN `pelbevan_pref` p2
  ON p1.`mode` = p2.`mode`
 AND p1.`id`   < p2.`id`
WHERE p1.`mode` IS NOT NULL
  AND p1.`mode` NOT IN ('LeadSource','LeadStatus','ComplaintStatus','CustomerReg','jobcard','Cost Centre');

-- 2. Drop redundant indexes that duplicate the primary key.
SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'items' AND INDEX_NAME = 'uid');
SET @s := IF(@cnt > 0, 'ALTER TABLE `items` DROP INDEX `uid`', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'stocktransfer' AND INDEX_NAME = 'id_UNIQUE');
SET @s := IF(@cnt > 0, 'ALTER TABLE `stocktransfer` DROP INDEX `id_UNIQUE`', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND INDEX_NAME = 'invoiceno_UNIQUE');
SET @s := IF(@cnt > 0, 'ALTER TABLE `invoiceno` DROP INDEX `invoiceno_UNIQUE`', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

-- 3. Add missing indexes on hot lookup columns.
SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'customer' AND INDEX_NAME = 'idx_customer_code');
SET @s := IF(@cnt = 0, 'ALTER TABLE `customer` ADD INDEX `idx_customer_code` (`code`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'customer' AND INDEX_NAME = 'idx_customer_mobno');
SET @s := IF(@cnt = 0, 'ALTER TABLE `customer` ADD INDEX `idx_customer_mobno` (`MobNo`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'inventory' AND INDEX_NAME = 'idx_inventory_uid');
SET @s := IF(@cnt = 0, 'ALTER TABLE `inventory` ADD INDEX `idx_inventory_uid` (`uid`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'inventory' AND INDEX_NAME = 'idx_inventory_invno');
SET @s := IF(@cnt = 0, 'ALTER TABLE `inventory` ADD INDEX `idx_inventory_invno` (`InvNo`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'syc' AND INDEX_NAME = 'idx_syc_time');
SET @s := IF(@cnt = 0, 'ALTER TABLE `syc` ADD INDEX `idx_syc_time` (`syctime`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'acctransaction' AND INDEX_NAME = 'idx_acctransaction_date');
SET @s := IF(@cnt = 0, 'ALTER TABLE `acctransaction` ADD INDEX `idx_acctransaction_date` (`date`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

-- 4. Compact pelbevan_pref ids so AUTO_INCREMENT drops back to a small number.
--    MySQL 8.0+ persists the InnoDB AUTO_INCREMENT counter in the data
--    dictionary, and ALTER TABLE ... AUTO_INCREMENT = N silently refuses to
--    lower it below the persisted value, even after a table rebuild. The
--    only reliable way to reset it is to recreate the table (CREATE LIKE +
--    INSERT + DROP + RENAME).
--
--    Only run this step if the AUTO_INCREMENT is wildly inflated relative to
--    the row count (guards against needlessly rebuilding healthy tables).
SET @ai := (SELECT AUTO_INCREMENT FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'pelbevan_pref');
SET @rc := (SELECT COUNT(*) FROM `pelbevan_pref`);
SET @doRebuild := IF(@ai > @rc * 100 + 1000, 1, 0);

-- Stage: copy rows to a new table with the same schema.
SET @s := IF(@doRebuild = 1, 'CREATE TABLE `pelbevan_pref_new` LIKE `pelbevan_pref`', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

-- Preserve list-style rows with their original ids first, then append
-- singletons so they get the smallest ids. Using INSERT ... ORDER BY lets
-- InnoDB allocate ids sequentially to the singletons.
SET @s := IF(@doRebuild = 1,
    'INSERT INTO `pelbevan_pref_new` (`id`, `mode`, `moredetails`) SELECT `id`, `mode`, `moredetails` FROM `pelbevan_pref` WHERE `mode` IN (''LeadSource'',''LeadStatus'',''ComplaintStatus'',''CustomerReg'',''jobcard'',''Cost Centre'')',
    'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @s := IF(@doRebuild = 1,
    'INSERT INTO `pelbevan_pref_new` (`mode`, `moredetails`) SELECT `mode`, `moredetails` FROM `pelbevan_pref` WHERE `mode` IS NULL OR `mode` NOT IN (''LeadSource'',''LeadStatus'',''ComplaintStatus'',''CustomerReg'',''jobcard'',''Cost Centre'') ORDER BY `id`',
    'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

-- Swap tables atomically via RENAME.
SET @s := IF(@doRebuild = 1, 'DROP TABLE `pelbevan_pref`', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @s := IF(@doRebuild = 1, 'RENAME TABLE `pelbevan_pref_new` TO `pelbevan_pref`', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

-- Final AI reset covering both singleton and list-style rows.
SET @next := (SELECT COALESCE(MAX(`id`), 0) + 1 FROM `pelbevan_pref`);
SET @s := CONCAT('ALTER TABLE `pelbevan_pref` AUTO_INCREMENT = ', @next);
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;
";
                    // The rebuild threshold is 100 ids per row plus 1000. With 50 rows it is 6000,
                    // so an AUTO_INCREMENT of 7000 triggers the copy-and-rename, while 5500 only
                    // gets the final reset. Quotes inside the prepared strings are doubled because
                    // each statement is itself a SQL string literal.
                    await addcol("", "", sql1, "", "", "5.2.0.63", "10-04-2026", 13);
                }
                if (upvr == "5.2.0.63")
                {//5.2.0.64
                    // Both triggers and the stock table are dropped with IF EXISTS, so the step
                    // runs whether or not they are present.
                    string sql1 = @"DROP TRIGGER IF EXISTS `sales_items_AFTER_INSERT`; DROP TRIGGER IF EXISTS `sales_items_AFTER_DELETE`; DROP TABLE IF EXISTS `stock`;";
                    await addcol("", "", sql1, "", "", "5.2.0.64", "18-04-2026", 14);
                }
                if (upvr == "5.2.0.64")
                {//5.2.0.65
                 //CRM tables: activities, deals, message templates and offers.
                    string sql1 = @"CREATE TABLE IF NOT EXISTS `activities` (   `id` int NOT NULL AUTO_INCREMENT,   `moredetails` json NOT NULL,   PRIMARY KEY (`id`) ) ENGINE =InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; CREATE TABLE IF NOT EXISTS `deals` (   `id` int NOT NULL AUTO_INCREMENT,    `moredetails` json NOT NULL,    PRIMARY KEY (`id`)  ) ENGINE =InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; CREATE TABLE IF NOT EXISTS `message_templates` (   `id` int NOT NULL AUTO_INCREMENT,    `moredetails` json NOT NULL,   PRIMARY KEY (`id`)  ) ENGINE =InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; CREATE TABLE IF NOT EXISTS `offers` (   `id` INT AUTO_INCREMENT PRIMARY KEY,    `OfferName` VARCHAR(255) NOT NULL,    `moredetails` JSON,    `IsActive` BOOLEAN DEFAULT TRUE,    `CreatedDate` DATETIME DEFAULT CURRENT_TIMESTAMP,    `UpdatedDate` DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,    INDEX `idx_OfferName` (`OfferName`),    INDEX `idx_IsActive` (`IsActive`)  ) ENGINE =InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
                    // Every CREATE uses IF NOT EXISTS, so a batch sent again does not fail. offers
                    // keeps UpdatedDate current through ON UPDATE CURRENT_TIMESTAMP.
                    await addcol("", "", sql1, "", "", "5.2.0.65", "25-04-2026", 15);
                }
                if (upvr == "5.2.0.65")
                {//5.2.0.66
                 //Galnorio inbox: one row per event id, duplicates rejected by the unique key.
                    string sql1 = @"CREATE TABLE IF NOT EXISTS `galnorio_inbox` (  `id` BIGINT NOT NULL AUTO_INCREMENT,  `event_id` VARCHAR(64) NOT NULL,  `entity_type` VARCHAR(32) NOT NULL,  `entity_id` VARCHAR(64) NOT NULL,  `status` VARCHAR(16) NOT NULL DEFAULT 'NEW',  `received_at` DATETIME NOT NULL,  `moredetails` JSON NOT NULL,  PRIMARY KEY (`id`),  UNIQUE KEY `uq_galnorio_event` (`event_id`),  KEY `ix_galnorio_entity` (`entity_type`, `entity_id`),  KEY `ix_galnorio_status` (`status`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
                    await addcol("", "", sql1, "", "", "5.2.0.66", "04-05-2026", 16);
                }
                if (upvr == "5.2.0.66")
                {//5.2.0.67
                 //batches.reminder_date — optional per-batch reminder date.
                    string sql1 = "ALTER TABLE `batches` ADD COLUMN `reminder_date` DATETIME NULL AFTER `exp`;";
                    await addcol("", "", sql1, "", "", "5.2.0.67", "08-05-2026", 17);
                }
                if (upvr == "5.2.0.67")
                {//5.2.0.68
                 // Preserve current counter values before dropping invoiceno's PK
                    var (jobcard, expense, itemuid, receipt, payment, contra, journal) = await GetInvoiceNoCounters();

                    // Each piece of DDL below is appended only when INFORMATION_SCHEMA shows it is
                    // still needed, so a database where part of this step already ran gets only
                    // the remainder.
                    String sql = "";

                    // Add new columns
                    if (!await CheckMysqlCol("", "invoiceno", "global_pref"))
                    {
                        // global_pref defaults to '', so every existing invoiceno row gets the
                        // empty key that SetInvoiceNoCounters and the unique key below rely on.
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `global_pref` VARCHAR(45) NOT NULL DEFAULT '' FIRST; ";
                    }
                    if (!await CheckMysqlCol("", "invoiceno", "exchange"))
                    {
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `exchange` INT NOT NULL DEFAULT 100000 AFTER `ReturnNo`; ";
                    }
                    if (!await CheckMysqlCol("", "invoiceno", "expense"))
                    {
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `expense` INT NOT NULL DEFAULT 1000 AFTER `exchange`; ";
                    }
                    if (!await CheckMysqlCol("", "invoiceno", "jobcard"))
                    {
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `jobcard` INT NOT NULL DEFAULT 100000 AFTER `production`; ";
                    }
                    if (!await CheckMysqlCol("", "invoiceno", "itemuid"))
                    {
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `itemuid` INT NOT NULL DEFAULT 1000 AFTER `jobcard`; ";
                    }
                    if (!await CheckMysqlCol("", "invoiceno", "receipt"))
                    {
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `receipt` INT NOT NULL DEFAULT 100000 AFTER `itemuid`; ";
                    }
                    if (!await CheckMysqlCol("", "invoiceno", "payment"))
                    {
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `payment` INT NOT NULL DEFAULT 100000 AFTER `receipt`; ";
                    }
                    if (!await CheckMysqlCol("", "invoiceno", "contra"))
                    {
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `contra` INT NOT NULL DEFAULT 100000 AFTER `payment`; ";
                    }
                    if (!await CheckMysqlCol("", "invoiceno", "journal"))
                    {
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `journal` INT NOT NULL DEFAULT 100000 AFTER `contra`; ";
                    }

                    // MySQLStringAsync returns the count as text, so these checks compare against
                    // the string "0".
                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND INDEX_NAME = 'invoicenocol_UNIQUE'") != "0")
                    {
                        sql += "ALTER TABLE `invoiceno` DROP INDEX `invoicenocol_UNIQUE`; ";
                    }

                    // unique key must be added before the PK drop
                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND INDEX_NAME = 'uk_global_pref'") == "0")
                    {
                        sql += "ALTER TABLE `invoiceno` ADD UNIQUE KEY `uk_global_pref` (`global_pref`); ";
                    }
                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND INDEX_NAME = 'PRIMARY'") != "0")
                    {
                        // The unique key on global_pref is queued in the batch ahead of this drop.
                        // Once the primary key is gone, the table is still keyed by
                        // uk_global_pref.
                        sql += "ALTER TABLE `invoiceno` DROP PRIMARY KEY; ";
                    }

                    // Widen UID/maincode column types
                    sql += "ALTER TABLE `items` MODIFY COLUMN `UID` VARCHAR(45) NOT NULL; ";
                    sql += "ALTER TABLE `codeadv` MODIFY COLUMN `maincode` VARCHAR(45) NOT NULL; ";

                    // Add missing dept column to staff_jobtitle
                    if (!await CheckMysqlCol("", "staff_jobtitle", "dept"))
                    {
                        // Existing job titles get General as their dept through the default.
                        sql += "ALTER TABLE `staff_jobtitle` ADD COLUMN `dept` VARCHAR(60) NOT NULL DEFAULT 'General' AFTER `id`; ";
                    }

                    // Widen more ID columns
                    sql += "ALTER TABLE `sales_items` MODIFY COLUMN `ItemID` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cosid` VARCHAR(45) NOT NULL, MODIFY COLUMN `Biller` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cashier` VARCHAR(45) NOT NULL, MODIFY COLUMN `AgentId` VARCHAR(45) NOT NULL, MODIFY COLUMN `agent` VARCHAR(45) NOT NULL; ";
                    sql += "ALTER TABLE `sales_items_temp` MODIFY COLUMN `ItemID` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cosid` VARCHAR(45) NOT NULL, MODIFY COLUMN `Biller` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cashier` VARCHAR(45) NOT NULL, MODIFY COLUMN `AgentId` VARCHAR(45) NOT NULL, MODIFY COLUMN `agent` VARCHAR(45) NOT NULL; ";
                    sql += "ALTER TABLE `orders` MODIFY COLUMN `ItemID` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cosid` VARCHAR(45) NOT NULL, MODIFY COLUMN `Biller` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cashier` VARCHAR(45) NOT NULL, MODIFY COLUMN `AgentId` VARCHAR(45) NOT NULL, MODIFY COLUMN `agent` VARCHAR(45) NOT NULL; ";
                    sql += "ALTER TABLE `estimate` MODIFY COLUMN `ItemID` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cosid` VARCHAR(45) NOT NULL, MODIFY COLUMN `Biller` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cashier` VARCHAR(45) NOT NULL, MODIFY COLUMN `AgentId` VARCHAR(45) NOT NULL, MODIFY COLUMN `agent` VARCHAR(45) NOT NULL; ";
                    // staff_register's id becomes text. When a primary key exists it is moved to
                    // id, which needs every id value to be unique for ADD PRIMARY KEY to succeed.
                    sql += "ALTER TABLE `staff_register` MODIFY COLUMN `id` VARCHAR(45) NOT NULL, MODIFY COLUMN `idstaff_register` VARCHAR(45) NOT NULL; ";
                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_register' AND INDEX_NAME = 'PRIMARY'") != "0")
                    {
                        sql += "ALTER TABLE `staff_register` DROP PRIMARY KEY, ADD PRIMARY KEY (`id`); ";
                    }
                    sql += "ALTER TABLE `supplier` MODIFY COLUMN `SupplierId` VARCHAR(45) NOT NULL; ";

                    // Rename customer.idd → slno
                    {
                        String hasIdd = await PelbeVanDb.MySQLStringAsync(
                            "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS " +
                            "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'customer' AND COLUMN_NAME = 'idd'");
                        String hasUnique = await PelbeVanDb.MySQLStringAsync(
                            "SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS " +
                            "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'customer' AND INDEX_NAME = 'slno_UNIQUE'");
                        // There are three cases. With idd present and no index, idd is renamed and
                        // indexed in one ALTER. With idd present and the index already there, idd
                        // is only renamed. With no idd but no index, slno only gets the index.
                        // When idd is absent and the index exists, nothing is added.
                        if (hasIdd != "0" && hasUnique == "0")
                        {
                            sql += "ALTER TABLE `customer` CHANGE COLUMN `idd` `slno` INT NOT NULL AUTO_INCREMENT, ADD UNIQUE INDEX `slno_UNIQUE` (`slno` ASC) VISIBLE; ";
                        }
                        else if (hasIdd != "0")
                        {
                            sql += "ALTER TABLE `customer` CHANGE COLUMN `idd` `slno` INT NOT NULL AUTO_INCREMENT; ";
                        }
                        else if (hasUnique == "0")
                        {
                            sql += "ALTER TABLE `customer` ADD UNIQUE INDEX `slno_UNIQUE` (`slno` ASC) VISIBLE; ";
                        }
                    }

                    // Widen voucher ID columns
                    sql += "ALTER TABLE `expence` MODIFY COLUMN `expid` VARCHAR(45) NOT NULL; ";
                    sql += "ALTER TABLE `acctransaction` MODIFY COLUMN `entryno` VARCHAR(45) NOT NULL; ";
                    sql += "ALTER TABLE `journal` MODIFY COLUMN `jvno` VARCHAR(45) NOT NULL; ";

                    // All of this step's DDL goes in one addcol call with minBuild 18. The
                    // counters are written only after addcol returns, which is after the rest of
                    // the chain has run in the recursive call. Verify_5_2_0_70, reached deeper in
                    // that chain, therefore runs before these values are written.
                    await addcol("", "", sql, "", "", "5.2.0.68", "13-05-2026", 18);

                    // Set counter values in the global_pref='' row
                    await SetInvoiceNoCounters(jobcard, expense, itemuid, receipt, payment, contra, journal);
                }
                if (upvr == "5.2.0.68")
                {//5.2.0.69
                 //staff_wage_config.staff_id widen, reorderlevel.uid widen
                    String sql = "";
                    // MODIFY when the column exists and ADD otherwise, so staff_id ends as
                    // VARCHAR(45) either way; the same holds for reorderlevel.uid.
                    if (await CheckMysqlCol("", "staff_wage_config", "staff_id"))
                        sql += "ALTER TABLE `staff_wage_config` MODIFY COLUMN `staff_id` VARCHAR(45) NOT NULL ; ";
                    else
                        sql += "ALTER TABLE `staff_wage_config` ADD COLUMN `staff_id` VARCHAR(45) NOT NULL ; ";
                    if (await CheckMysqlCol("", "reorderlevel", "uid"))
                        sql += "ALTER TABLE `reorderlevel` MODIFY COLUMN `uid` VARCHAR(45) NOT NULL ; ";
                    else
                        sql += "ALTER TABLE `reorderlevel` ADD COLUMN `uid` VARCHAR(45) NOT NULL ; ";
                    await addcol("", "", sql, "", "", "5.2.0.69", "16-05-2026", 19);
                }
                if (upvr == "5.2.0.69")
                {//5.2.0.70
                 //Verification step: confirm all 5.2.0.68 & 5.2.0.69 changes were applied.
                    if (await Verify_5_2_0_70())
                    {
                        // Passes minBuild 19 again, the same as the previous step. When
                        // verification fails nothing is written, and the next run verifies again.
                        await addcol("", "", "", "", "", "5.2.0.70", "20-05-2026", 19);
                    }
                }
                if (upvr == "5.2.0.70")
                {//5.2.0.71
                 //staff_attendance column splits + data backfill from moredetails JSON +
                 //invoiceno.attendance counter.
                    String sql = "";
                    if (!await CheckMysqlCol("", "invoiceno", "attendance"))
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `attendance` INT NOT NULL DEFAULT 100000; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "staff_id"))
                        sql += "ALTER TABLE `staff_attendance` ADD COLUMN `staff_id` VARCHAR(45) NOT NULL DEFAULT ''; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "idx"))
                        sql += "ALTER TABLE `staff_attendance` ADD COLUMN `idx` VARCHAR(45) NOT NULL DEFAULT '' FIRST; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "att_date"))
                        sql += "ALTER TABLE `staff_attendance` ADD COLUMN `att_date` DATE AFTER `id`; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "shift_id"))
                        sql += "ALTER TABLE `staff_attendance` ADD COLUMN `shift_id` VARCHAR(45) NOT NULL DEFAULT '' AFTER `date_attendance`; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "overtime_minutes"))
                        sql += "ALTER TABLE `staff_attendance` ADD COLUMN `overtime_minutes` INT NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "late_minutes"))
                        sql += "ALTER TABLE `staff_attendance` ADD COLUMN `late_minutes` INT NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "staff_attendance", "att_source"))
                        sql += "ALTER TABLE `staff_attendance` ADD COLUMN `att_source` VARCHAR(30) NOT NULL DEFAULT 'Manual'; ";
                    // With no DDL, colsReady is true without a database call; otherwise it carries
                    // the batch's success.
                    bool colsReady = sql == "" || await PelbeVanDb.MySQLWorkAsync(sql);
                    // Data backfill from JSON (runs after column additions so the columns exist).
                    try
                    {
                        // Each back-fill fills only rows whose column is still empty or zero, and
                        // only from valid JSON that has the key. Running it again leaves already
                        // filled rows unchanged. Failures are swallowed and do not block the
                        // version step.
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `staff_attendance` " +
                            "SET `idx` = COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.idx')), '') " +
                            "WHERE (`idx` = '' OR `idx` = '0') " +
                            "AND JSON_VALID(`moredetails`) " +
                            "AND JSON_EXTRACT(`moredetails`, '$.idx') IS NOT NULL;");
                        // Datefrm is cut to its date part; rows whose att_date is NULL or the zero
                        // date are the only ones touched.
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `staff_attendance` " +
                            "SET `att_date` = DATE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Datefrm'))) " +
                            "WHERE (`att_date` IS NULL OR `att_date` = '0000-00-00') " +
                            "AND JSON_VALID(`moredetails`) " +
                            "AND JSON_EXTRACT(`moredetails`, '$.Datefrm') IS NOT NULL; ");
                        // staff_id is taken from StaffId in the JSON, with a missing value
                        // becoming an empty string through COALESCE.
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `staff_attendance` " +
                            "SET `staff_id` = COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.StaffId')), '') " +
                            "WHERE (`staff_id` = '' OR `staff_id` = '0') " +
                            "AND JSON_VALID(`moredetails`) " +
                            "AND JSON_EXTRACT(`moredetails`, '$.StaffId') IS NOT NULL;");
                        // The counter is set to the largest purely numeric idx: idx values 100004
                        // and 100017 give 100017. With no numeric idx it stays at 100000. Only a
                        // counter still at its default is changed.
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `invoiceno` SET `attendance` = " +
                            "(SELECT COALESCE(MAX(CAST(`idx` AS UNSIGNED)), 100000) FROM `staff_attendance` " +
                            "WHERE `idx` REGEXP '^[0-9]+$') " +
                            " WHERE `attendance` = 100000;");
                    }
                    catch
                    {
                    }
                    // The version advances only when the column batch succeeded, even if a
                    // back-fill above failed without notice.
                    if (colsReady)
                        await addcol("", "", "", "", "", "5.2.0.71", "21-05-2026", 20);
                }
                if (upvr == "5.2.0.71")
                {//5.2.0.72
                 //Add indexes on the new varchar columns, guarded against duplicate-index errors.
                    String sql = "";
                    sql += @" SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_attendance' AND INDEX_NAME = 'idx_staff_att_idx');
 SET @s := IF(@cnt = 0, 'ALTER TABLE `staff_attendance` ADD INDEX `idx_staff_att_idx` (`idx`)', 'SELECT 1');
 PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
                    sql += @" SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_attendance' AND INDEX_NAME = 'idx_staff_att_date_staff');
 SET @s := IF(@cnt = 0, 'ALTER TABLE `staff_attendance` ADD INDEX `idx_staff_att_date_staff` (`att_date`, `staff_id`)', 'SELECT 1');
 PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
                    // Both indexes are guarded by name, so the batch can be sent again without a
                    // duplicate-index error.
                    await addcol("", "", sql, "", "", "5.2.0.72", "21-05-2026", 21);
                }
                if (upvr == "5.2.0.72")
                {//5.2.0.73
                 //Create attendance_logs (one row per punch), then backfill existing logs from
                 //staff_attendance.moredetails.logs[].
                    String ddl = @" CREATE TABLE IF NOT EXISTS `attendance_logs` ( " +
                        " `id` BIGINT NOT NULL AUTO_INCREMENT," +
                        "  `attendance_id` VARCHAR(45) NOT NULL DEFAULT ''," +
                        "  `staff_id` VARCHAR(45) NOT NULL," +
                        "  `punch_time` DATETIME NOT NULL," +
                        "  `in_out` TINYINT NOT NULL DEFAULT 0," +
                        "  `machine_id` INT NOT NULL DEFAULT 0," +
                        "  `source` VARCHAR(30) NOT NULL DEFAULT 'Biometric'," +
                        "  PRIMARY KEY (`id`)," +
                        "  UNIQUE KEY `uk_staff_punch` (`staff_id`, `punch_time`)," +
                        "  INDEX `idx_al_attendance` (`attendance_id`)," +
                        "  INDEX `idx_al_staff_time` (`staff_id`, `punch_time`)" +
                        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci;";
                    // INSERT IGNORE together with uk_staff_punch on (staff_id, punch_time) drops
                    // repeated punches, so running the back-fill again inserts nothing twice.
                    // JSON_TABLE turns each element of logs into a row, and a missing inOut or mid
                    // becomes 0 through COALESCE.
                    String backfill = @" INSERT IGNORE INTO `attendance_logs` " +
                        "(`attendance_id`, `staff_id`, `punch_time`, `in_out`, `machine_id`, `source`) " +
                        "SELECT sa.`idx`, " +
                        "sa.`staff_id`,   " +
                        "log.`punch_time`,  " +
                        "COALESCE(log.`in_out`, 0),  " +
                        "COALESCE(log.`mid`, 0),  " +
                        "COALESCE(sa.`att_source`, 'Biometric')" +
                        "FROM `staff_attendance` sa " +
                        "CROSS JOIN JSON_TABLE(sa.`moredetails`, '$.logs[*]' COLUMNS (  " +
                        "`punch_time` DATETIME PATH '$.time',   " +
                        "`in_out` INT PATH '$.inOut',  " +
                        "`mid` INT PATH '$.mid')) AS log " +
                        "WHERE JSON_VALID(sa.`moredetails`) " +
                        "AND JSON_LENGTH(sa.`moredetails`, '$.logs') > 0;";
                    // The CREATE and the back-fill go in one batch with the version write, so the
                    // table exists before the INSERT fills it.
                    await addcol("", "", ddl + backfill, "", "", "5.2.0.73", "22-05-2026", 22);
                }
                if (upvr == "5.2.0.73")
                {//5.2.0.74
                 //cost_centres table, filled from the 'Cost Centre' pelbevan_pref rows and numbered from
                 //the invoiceno.costcentre counter.
                    String tblSql = @" CREATE TABLE IF NOT EXISTS `cost_centres` ( " +
                        " `id` VARCHAR(45) NOT NULL, " +
                        " `name` VARCHAR(200) NOT NULL, " +
                        " `description` VARCHAR(500) NOT NULL DEFAULT '', " +
                        " `parent_id` VARCHAR(45) NULL DEFAULT NULL, " +
                        " `status` VARCHAR(20) NOT NULL DEFAULT 'active', " +
                        " PRIMARY KEY (`id`), " +
                        " INDEX `idx_cc_parent` (`parent_id`), " +
                        " CONSTRAINT `fk_cc_parent` FOREIGN KEY (`parent_id`) REFERENCES `cost_centres` (`id`) ON DELETE RESTRICT ON UPDATE CASCADE" +
                        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci;";

                    // The user variable @cc_row is seeded from invoiceno.costcentre in the
                    // cross-joined derived table and increases by one per selected row. With
                    // costcentre 5 and three named Cost Centre rows, the ids become 6, 7 and 8.
                    String inserSql = @" INSERT INTO `cost_centres` (`id`, `name`, `description`) " +
                        "SELECT  " +
                        " @cc_row := @cc_row + 1,  " +
                        " moredetails->>'$.CostCent' AS `name`,  " +
                        " COALESCE(moredetails->>'$.Description', '') AS `description` " +
                        "FROM `pelbevan_pref` CROSS JOIN (SELECT @cc_row := (SELECT COALESCE(`costcentre`, 0) FROM `invoiceno` LIMIT 1)) AS init " +
                        "WHERE `mode` = 'Cost Centre'  " +
                        " AND JSON_VALID(`moredetails`)  " +
                        " AND moredetails->>'$.CostCent' IS NOT NULL  " +
                        " AND moredetails->>'$.CostCent' != ''; ";
                    // Afterwards the counter is raised to the largest numeric id in cost_centres,
                    // 8 in that example. It keeps its value when the table is empty.
                    inserSql += " UPDATE `invoiceno` SET `costcentre` = " +
                        "(SELECT COALESCE(MAX(CAST(`id` AS UNSIGNED)), `costcentre`) FROM `cost_centres`) " +
                        "WHERE 1=1; ";

                    String costcentreSql = "";
                    // The costcentre column must exist before the INSERT seeds from it, so its
                    // ALTER is placed first in the batch.
                    if (!await CheckMysqlCol("", "invoiceno", "costcentre"))
                    {
                        costcentreSql += " ALTER TABLE `invoiceno` ADD COLUMN `costcentre` INT NOT NULL DEFAULT 0; ";
                    }
                    costcentreSql += tblSql + inserSql;
                    await addcol("", "", costcentreSql, "", "", "5.2.0.74", "02-06-2026", 23);
                }
                if (upvr == "5.2.0.74")
                {//5.2.0.75
                 //Audit columns (created_at, updated_at) on every client table.
                    Announce("Update5.2.0.75 — Adding audit timestamps to all tables");
                    // The three helpers catch errors per table, so the version is written even
                    // where some tables were missing or an ALTER failed.
                    await AddAuditColumnsToAllTables();
                    await BackfillCreatedAtFromExistingDates();
                    await AddCreatedAtIndexes();
                    await addcol("", "", "", "", "", "5.2.0.75", "10-06-2026", 24);
                }
                if (upvr == "5.2.0.75")
                {//5.2.0.76
                    //Fix JobCard acctransaction routing: entries of disabled JobCard bills → 'Disable'.
                    String jobCardFix = @" UPDATE `acctransaction` a " +
                        "INNER JOIN `sales_items` s ON a.`Reference` = s.`InvoiceNo` AND s.`invoicetype` = 'JobCard' AND s.`BillStatus` = 'Disable' " +
                        " SET a.`PelbevanRef` = 'Disable' WHERE a.`PelbevanRef` != 'Disable' AND a.`Type` IN ('Invoice','ReturnInvoice','Roundoff');  " +
                        "UPDATE `acctransaction` a " +
                        "INNER JOIN `orders` o ON a.`Reference` = o.`InvoiceNo` AND o.`invoicetype` = 'JobCard' AND o.`BillStatus` = 'Disable' " +
                        " SET a.`PelbevanRef` = 'Disable' WHERE a.`PelbevanRef` != 'Disable' AND a.`Type` IN ('orders','Order','Roundoff'); ";

                    await addcol("", "", jobCardFix, "", "", "5.2.0.76", "12-06-2026", 25);
                }
                if (upvr == "5.2.0.76")
                {//5.2.0.77
                    //Printer configuration and print queue tables.
                    String ddl = "CREATE TABLE IF NOT EXISTS `printer_configuration` (" +
                        "  `id` int NOT NULL AUTO_INCREMENT," +
                        "  `Name` varchar(150) NOT NULL," +
                        "  `ServerHost` varchar(150) NOT NULL," +
                        "  `LocalPrinterName` varchar(255) NOT NULL," +
                        "  `Active` tinyint(1) NOT NULL DEFAULT 1," +
                        "  `moredetails` json NOT NULL," +
                        "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
                        "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
                        "  PRIMARY KEY (`id`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3; " +
                        " CREATE TABLE IF NOT EXISTS `print_queue` (" +
                        "  `id` int NOT NULL AUTO_INCREMENT," +
                        "  `PrinterID` int NOT NULL," +
                        "  `JobType` varchar(30) NOT NULL," +
                        "  `RefTable` varchar(60) NOT NULL," +
                        "  `RefInvoiceNo` varchar(60) NOT NULL," +
                        "  `RefMode` varchar(30) NOT NULL DEFAULT ''," +
                        "  `BillFormat` varchar(150) NOT NULL," +
                        "  `Category` varchar(150) NOT NULL DEFAULT ''," +
                        "  `RequestedByPC` varchar(150) NOT NULL," +
                        "  `Status` varchar(20) NOT NULL DEFAULT 'pending'," +
                        "  `Attempts` int NOT NULL DEFAULT 0," +
                        "  `ErrorMessage` varchar(500) NOT NULL DEFAULT ''," +
                        "  `moredetails` json NOT NULL," +
                        "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
                        "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
                        "  PRIMARY KEY (`id`)," +
                        "  KEY `idx_print_queue_status` (`Status`)," +
                        "  KEY `idx_print_queue_printer` (`PrinterID`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3; ";
                    // The category and batches columns are added only when absent, then appended
                    // after the table DDL in the same batch.
                    String catSql = "";
                    if (!await CheckMysqlCol("", "category", "printer_id"))
                        catSql += "ALTER TABLE `category` ADD COLUMN `printer_id` int NULL AFTER `Printer`; ";
                    if (!await CheckMysqlCol("", "batches", "buyingprice"))
                        catSql += "ALTER TABLE `batches` ADD COLUMN `buyingprice` DOUBLE NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "batches", "buyingTax"))
                        catSql += "ALTER TABLE `batches` ADD COLUMN `buyingTax` DOUBLE NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "batches", "sellingprice"))
                        catSql += "ALTER TABLE `batches` ADD COLUMN `sellingprice` DOUBLE NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "batches", "sellingTax"))
                        catSql += "ALTER TABLE `batches` ADD COLUMN `sellingTax` DOUBLE NOT NULL DEFAULT 0; ";
                    if (!await CheckMysqlCol("", "batches", "moredetails"))
                        catSql += "ALTER TABLE `batches` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    await addcol("", "", ddl + catSql, "", "", "5.2.0.77", "27-06-2026", 26);
                }
                if (upvr == "5.2.0.77")
                {//5.2.0.78
                    //Composite index on acctransaction (PelbevanRef, Type).
                    String acctIdxSql = @"SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'acctransaction' AND INDEX_NAME = 'idx_acctransaction_sincaref_type'); " +
                        "SET @s := IF(@cnt = 0, 'ALTER TABLE `acctransaction` ADD INDEX `idx_acctransaction_sincaref_type` (`PelbevanRef`, `Type`)', 'SELECT 1'); " +
                        "PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; ";
                    await addcol("", "", acctIdxSql, "", "", "5.2.0.78", "09-07-2026", 27);
                }
                if (upvr == "5.2.0.78")
                {//5.2.0.79
                    // All three tables use IF NOT EXISTS. room_master's RoomNo is unique, so two
                    // rooms cannot share a number.
                    String svcSql = @"CREATE TABLE IF NOT EXISTS `service_booking` ( " +
                        "`id` int NOT NULL AUTO_INCREMENT, " +
                        "`BookingNo` varchar(50) NOT NULL DEFAULT '', " +
                        "`TokenNo` int NOT NULL DEFAULT 0, " +
                        "`BookingType` varchar(50) NOT NULL DEFAULT '', " +
                        "`CustomerName` varchar(200) NOT NULL DEFAULT '', " +
                        "`CustomerPhone` varchar(50) NOT NULL DEFAULT '', " +
                        "`BookingTime` datetime NOT NULL, " +
                        "`EndTime` datetime NOT NULL, " +
                        "`DurationMin` int NOT NULL DEFAULT 30, " +
                        "`Resource` varchar(100) NOT NULL DEFAULT '', " +
                        "`Status` varchar(20) NOT NULL DEFAULT 'Pending',  " +
                        "`Notes` varchar(500) NOT NULL DEFAULT '', " +
                        "`moredetails` json NOT NULL, " +
                        "`created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, " +
                        "`updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, " +
                        "PRIMARY KEY (`id`), " +
                        "KEY `idx_service_booking_time` (`BookingTime`), " +
                        "KEY `idx_service_booking_end` (`EndTime`), " +
                        "KEY `idx_service_booking_status` (`Status`)" +
                        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3; " +
                        "CREATE TABLE IF NOT EXISTS `room_type` ( " +
                        "`id` int NOT NULL AUTO_INCREMENT, `Name` varchar(100) NOT NULL, " +
                        "`Capacity` int NOT NULL DEFAULT 2, `Rate` double NOT NULL DEFAULT 0, " +
                        "`Notes` varchar(300) NOT NULL DEFAULT '', `moredetails` json NOT NULL, " +
                        "`created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, " +
                        "`updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, " +
                        "PRIMARY KEY (`id`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3; " +
                        "CREATE TABLE IF NOT EXISTS `room_master` ( " +
                        "`id` int NOT NULL AUTO_INCREMENT, `RoomNo` varchar(50) NOT NULL, " +
                        "`Block` varchar(100) NOT NULL DEFAULT '', `Floor` varchar(50) NOT NULL DEFAULT '', " +
                        "`TypeId` int NOT NULL DEFAULT 0, `Status` varchar(20) NOT NULL DEFAULT 'Active', " +
                        "`Notes` varchar(300) NOT NULL DEFAULT '', `moredetails` json NOT NULL, " +
                        "`created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, " +
                        "`updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, " +
                        "PRIMARY KEY (`id`), UNIQUE KEY `uk_room_no` (`RoomNo`), KEY `idx_room_master_block` (`Block`)" +
                        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3; ";
                    String invSql = "";
                    if (!await CheckMysqlCol("", "invoiceno", "booking"))
                        invSql += "ALTER TABLE `invoiceno` ADD COLUMN `booking` int NOT NULL DEFAULT 10000; ";
                    if (!await CheckMysqlCol("", "invoiceno", "bookingtoken"))
                        invSql += "ALTER TABLE `invoiceno` ADD COLUMN `bookingtoken` int NOT NULL DEFAULT 0; ";
                    // The stocktransfer counter is seeded from the highest numeric transferid, or
                    // 10000 when there is none. The seed runs only when the column is newly added,
                    // in the same batch.
                    if (!await CheckMysqlCol("", "invoiceno", "stocktransfer"))
                        invSql += "ALTER TABLE `invoiceno` ADD COLUMN `stocktransfer` int NOT NULL DEFAULT 10000; UPDATE `invoiceno` SET `stocktransfer` = (SELECT COALESCE(MAX(CAST(`transferid` AS UNSIGNED)),10000) FROM `stocktransfer`); ";
                    await addcol("", "", svcSql + invSql, "", "", "5.2.0.79", "24-07-2026", 28);
                }
                if (upvr == "5.2.0.79")
                {//5.2.0.80
                    //Remote support session log.
                    String ddl = @"CREATE TABLE IF NOT EXISTS `remote_session_log` (
  `id` bigint NOT NULL AUTO_INCREMENT,
  `SessionId` varchar(64) NOT NULL DEFAULT '',
  `HostId` varchar(20) NOT NULL DEFAULT '',
  `StaffLogin` varchar(100) NOT NULL DEFAULT '',
  `StaffName` varchar(150) NOT NULL DEFAULT '',
  `Reason` varchar(255) NOT NULL DEFAULT '',
  `StartedAt` datetime NOT NULL,
  `EndedAt` datetime DEFAULT NULL,
  `InputAllowed` tinyint NOT NULL DEFAULT 0,
  `ConsentMode` varchar(20) NOT NULL DEFAULT '',
  `Outcome` varchar(20) NOT NULL DEFAULT '',
  `PeerAddress` varchar(64) NOT NULL DEFAULT '',
  `moredetails` json NOT NULL,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  KEY `idx_remote_session_log_started` (`StartedAt`),
  KEY `idx_remote_session_log_host` (`HostId`),
  KEY `idx_remote_session_log_staff` (`StaffLogin`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3; ";
                    await addcol("", "", ddl, "", "", "5.2.0.80", "25-07-2026", 29);
                }
                if (upvr == "5.2.0.80")
                {//5.2.0.81
                    //Printer columns on maincat, subcat and items; category printer columns widened.
                    String sql = AddColumnIfMissingSql("maincat", "printer", "VARCHAR(255) NOT NULL DEFAULT ''''")
                        + AddColumnIfMissingSql("maincat", "printer_id", "VARCHAR(255) NULL DEFAULT NULL")
                        + AddColumnIfMissingSql("subcat", "printer", "VARCHAR(255) NOT NULL DEFAULT ''''")
                        + AddColumnIfMissingSql("subcat", "printer_id", "VARCHAR(255) NULL DEFAULT NULL")
                        + AddColumnIfMissingSql("items", "printer", "VARCHAR(255) NOT NULL DEFAULT ''''")
                        + AddColumnIfMissingSql("items", "printer_id", "VARCHAR(255) NULL DEFAULT NULL")
                        + "ALTER TABLE `category` MODIFY COLUMN `printer_id` VARCHAR(255) NULL DEFAULT NULL; ALTER TABLE `category` MODIFY COLUMN `Printer` VARCHAR(255) NOT NULL DEFAULT ''; ";
                    await addcol("", "", sql, "", "", "5.2.0.81", "27-07-2026", 30);
                }
                if (upvr == "5.2.0.81")
                {//5.2.0.82
                    //Galnorio outbox, plus acctransaction(AccountCr, date) and acctransaction(AccountDr, date)
                    //composite indexes for per-account date-range reads.
                    String ddl = "CREATE TABLE IF NOT EXISTS `galnorio_outbox` (  `id` BIGINT NOT NULL AUTO_INCREMENT,  `entity_type` VARCHAR(32) NOT NULL,  `entity_id` VARCHAR(100) NOT NULL,  `status` VARCHAR(16) NOT NULL DEFAULT 'PENDING',  `dirty_seq` BIGINT NOT NULL DEFAULT 0,  `synced_seq` BIGINT NOT NULL DEFAULT 0,  `synced_upto` DATETIME NULL DEFAULT NULL,  `attempts` INT NOT NULL DEFAULT 0,  `next_attempt` BIGINT NOT NULL DEFAULT 0,  `error` VARCHAR(500) NOT NULL DEFAULT '',  `queued_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,  `moredetails` JSON NOT NULL,  `created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,  `updated_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,  PRIMARY KEY (`id`),  UNIQUE KEY `uq_galnorio_outbox_entity` (`entity_type`,`entity_id`),  KEY `ix_galnorio_outbox_dispatch` (`status`,`next_attempt`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci; ";
                    ddl += "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'acctransaction' AND INDEX_NAME = 'idx_acctransaction_cr_date'); SET @s := IF(@cnt = 0, 'ALTER TABLE `acctransaction` ADD INDEX `idx_acctransaction_cr_date` (`AccountCr`, `date`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;  " +
                        "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'acctransaction' AND INDEX_NAME = 'idx_acctransaction_dr_date'); SET @s := IF(@cnt = 0, 'ALTER TABLE `acctransaction` ADD INDEX `idx_acctransaction_dr_date` (`AccountDr`, `date`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; ";
                    await addcol("", "", ddl, "", "", "5.2.0.82", "06-08-2026", 31);
                }
                if (upvr == "5.2.0.82")
                {//5.2.0.83
                    //Covering indexes on sales_items, orders and estimate.
                    String ddl = "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items' AND INDEX_NAME = 'idx_si_date_cover'); SET @s := IF(@cnt = 0, 'ALTER TABLE `sales_items` ADD INDEX `idx_si_date_cover` (`Date`, `invoicetype`, `BillStatus`, `InvoiceNo`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; " +
                        "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items' AND INDEX_NAME = 'idx_si_invoice_group'); SET @s := IF(@cnt = 0, 'ALTER TABLE `sales_items` ADD INDEX `idx_si_invoice_group` (`InvoiceNo`, `BillStatus`, `invoicetype`, `Ref`, `Date`, `Time`, `GTotal`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; " +
                        "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'orders' AND INDEX_NAME = 'idx_o_date_cover'); SET @s := IF(@cnt = 0, 'ALTER TABLE `orders` ADD INDEX `idx_o_date_cover` (`Date`, `BillStatus`, `InvoiceNo`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; " +
                        "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'orders' AND INDEX_NAME = 'idx_o_invoice_group'); SET @s := IF(@cnt = 0, 'ALTER TABLE `orders` ADD INDEX `idx_o_invoice_group` (`InvoiceNo`, `BillStatus`, `Date`, `Time`, `GTotal`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; " +
                        "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'estimate' AND INDEX_NAME = 'idx_e_date_cover'); SET @s := IF(@cnt = 0, 'ALTER TABLE `estimate` ADD INDEX `idx_e_date_cover` (`Date`, `invoicetype`, `BillStatus`, `InvoiceNo`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
                    await addcol("", "", ddl, "", "", "5.2.0.83", "11-08-2026", 32);
                }
                if (upvr == "5.2.0.83")
                {//5.2.0.84
                    //Loyalty card table.
                    String ddl = @"CREATE TABLE IF NOT EXISTS `loyaltycard` ( " +
                        " `id` int NOT NULL AUTO_INCREMENT, " +
                        " `batch` varchar(150) NOT NULL, " +
                        " `loyalty_code` varchar(150) NOT NULL, " +
                        " `link_to` varchar(150) NOT NULL DEFAULT '', " +
                        " `central_sync` varchar(150) NOT NULL DEFAULT '', " +
                        " `moredetails` json NOT NULL, " +
                        " `status` ENUM('active', 'disable', 'pause') NOT NULL DEFAULT 'active', " +
                        " `created_by` varchar(45) NOT NULL DEFAULT '', " +
                        " `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, " +
                        " `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, " +
                        " PRIMARY KEY (`id`)" +
                        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;";
                    await addcol("", "", ddl, "", "", "5.2.0.84", "01-09-2026", 33);
                }
                if (upvr == "5.2.0.84")
                {//5.2.0.85
                    // Repairs historical opening-balance contra rows.
                    String sql = ZendeRix.Helper.OpeningBalanceContraHelper.BulkContraBackfillSql("");
                    await addcol("", "", sql, "", "", "5.2.0.85", "02-09-2026", 34);
                }
                if (upvr == "5.2.0.85")
                {//5.2.0.86
                    // loyaltycard validity columns.
                    String ddl = @"ALTER TABLE loyaltycard
  ADD COLUMN validity_start DATETIME NULL AFTER status,
  ADD COLUMN validity_end DATETIME NULL AFTER validity_start,
  ADD COLUMN validity TINYINT(1) NOT NULL DEFAULT 0 AFTER validity_end;";
                    await addcol("", "", ddl, "", "", "5.2.0.86", "05-09-2026", 35);
                }
                if (upvr == "5.2.0.86")
                {//5.2.0.87
                    // UPI receipt inbox.
                    String ddl = @"CREATE TABLE IF NOT EXISTS `upi_receipt` (
  `id` int NOT NULL AUTO_INCREMENT,
  `received_at` datetime NOT NULL,
  `amount` decimal(14,2) NOT NULL DEFAULT 0,
  `rrn` varchar(40) DEFAULT NULL,
  `payer_name` varchar(120) NOT NULL DEFAULT '',
  `payer_vpa` varchar(120) NOT NULL DEFAULT '',
  `sender` varchar(40) NOT NULL DEFAULT '',
  `account_tail` varchar(10) NOT NULL DEFAULT '',
  `sms` text NOT NULL,
  `device` varchar(80) NOT NULL DEFAULT '',
  `status` varchar(20) NOT NULL DEFAULT 'unmatched',
  `invoice_no` varchar(45) NOT NULL DEFAULT '',
  `handled_by` varchar(80) NOT NULL DEFAULT '',
  `handled_at` datetime DEFAULT NULL,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  UNIQUE KEY `uq_upi_receipt_rrn` (`rrn`),
  KEY `ix_upi_receipt_received` (`received_at`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;";
                    await addcol("", "", ddl, "", "", "5.2.0.87", "29-09-2026", 36);
                }
                if (upvr == "5.2.0.87")
                {//5.2.0.88
                    // Stock audit header and line tables.
                    String ddl = @"CREATE TABLE IF NOT EXISTS `stock_audit` (
  `id` int NOT NULL AUTO_INCREMENT,
  `audit_no` varchar(40) NOT NULL DEFAULT '',
  `name` varchar(200) NOT NULL DEFAULT '',
  `location_id` varchar(64) NOT NULL DEFAULT '',
  `location_name` varchar(200) NOT NULL DEFAULT '',
  `status` varchar(20) NOT NULL DEFAULT 'Open',
  `created_by` varchar(40) NOT NULL DEFAULT '',
  `created_by_name` varchar(120) NOT NULL DEFAULT '',
  `closed_by` varchar(40) NOT NULL DEFAULT '',
  `closed_by_name` varchar(120) NOT NULL DEFAULT '',
  `closed_at` datetime DEFAULT NULL,
  `adj_no` varchar(45) NOT NULL DEFAULT '',
  `moredetails` json NOT NULL,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  KEY `ix_stock_audit_status` (`status`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
CREATE TABLE IF NOT EXISTS `stock_audit_line` (
  `id` int NOT NULL AUTO_INCREMENT,
  `audit_id` int NOT NULL,
  `line_key` varchar(190) NOT NULL,
  `uid` varchar(64) NOT NULL DEFAULT '',
  `variant_id` varchar(40) NOT NULL DEFAULT '',
  `batch_no` varchar(100) NOT NULL DEFAULT '',
  `item_name` varchar(300) NOT NULL DEFAULT '',
  `label` varchar(300) NOT NULL DEFAULT '',
  `code` varchar(100) NOT NULL DEFAULT '',
  `system_qty` double NOT NULL DEFAULT 0,
  `counted_qty` double NOT NULL DEFAULT 0,
  `scans` int NOT NULL DEFAULT 0,
  `counted_by` varchar(40) NOT NULL DEFAULT '',
  `counted_by_name` varchar(120) NOT NULL DEFAULT '',
  `first_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `moredetails` json NOT NULL,
  PRIMARY KEY (`id`),
  UNIQUE KEY `uq_stock_audit_line_key` (`audit_id`, `line_key`),
  KEY `ix_stock_audit_line_uid` (`audit_id`, `uid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;";
                    await addcol("", "", ddl, "", "", "5.2.0.88", "30-09-2026", 37);
                }
                if (upvr == "5.2.0.88")
                {//5.2.0.89
                 //Location tree columns.
                    await LocationTreeStore.EnsureColumnsAsync("");
                    await addcol("", "", "", "", "", "5.2.0.89", "08-10-2026", 38);
                }
                if (upvr == "5.2.0.89")
                {//5.2.0.90
                 //Sync-v2 tables, created on their own connection.
                    try
                    {
                        // The sync tables are created on a separate connection built from
                        // PelbeVanDb.strProvider. A failure only goes to the debug message, and
                        // the version is written regardless.
                        using var v2conn = new MySqlConnector.MySqlConnection(
                            ZendeRix.cs.SyncV2.CloudSyncV2.V2ConnectionString(PelbeVanDb.strProvider));
                        await v2conn.OpenAsync();
                        await ZendeRix.cs.SyncV2.SyncV2Schema.EnsureLocalObjectsAsync(v2conn);
                    }
                    catch (Exception ex)
                    {
                        MessageBox2.GetService().Debug("Sync v2 tables: " + ex.Message,
                            "Update 5.2.0.90");
                    }
                    await addcol("", "", "", "", "", "5.2.0.90", "12-10-2026", 39);
                }
                if (upvr == "5.2.0.90")
                {//5.2.0.91
                 //Notification tables and their reference index.
                    await PelbeVanNotifications.EnsureTablesAsync("");
                    await NotificationProviders.EnsureReferenceIndexAsync();
                    await addcol("", "", "", "", "", "5.2.0.91", "20-10-2026", 40);
                }
                if (upvr == "5.2.0.91")
                {//5.2.0.92
                 //Customer cards table.
                    await PelbeVanCards.EnsureTableAsync("");
                    await addcol("", "", "", "", "", "5.2.0.92", "27-10-2026", 41);
                }
                if (upvr == "5.2.0.92")
                {//5.2.0.93
                 //Indexes on sales_items(Cosid, Date) and inventory(SupplierId, Date).
                    string kf = "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items' AND INDEX_NAME = 'idx_si_cosid_date'); " +
                        "SET @s := IF(@cnt = 0, 'ALTER TABLE `sales_items` ADD INDEX `idx_si_cosid_date` (`Cosid`, `Date`)', 'SELECT 1'); " +
                        "PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; " +
                        "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'inventory' AND INDEX_NAME = 'idx_inventory_supplier_date'); " +
                        "SET @s := IF(@cnt = 0, 'ALTER TABLE `inventory` ADD INDEX `idx_inventory_supplier_date` (`SupplierId`, `Date`)', 'SELECT 1'); " +
                        "PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
                    await addcol("", "", kf, "", "", "5.2.0.93", "28-10-2026", 42);
                }
                if (upvr == "5.2.0.93")
                {//5.2.0.94
                 //Database branches (outlets).
                    Announce("Preparing outlets (this can take a few minutes on a large database)…");
                    // Runs PelbeVanBranchSchema.EnsureAsync with an empty argument before the
                    // version write.
                    await PelbeVanBranchSchema.EnsureAsync("");
                    await addcol("", "", "", "", "", "5.2.0.94", "03-11-2026", 43);
                }
                if (upvr == "5.2.0.94")
                {//5.2.0.95
                 //Widen the ccc column to VARCHAR(45) where it is shorter.
                    string kv = "";
                    foreach (string s in new[] { "sales_items", "sales_items_temp", "orders", "estimate" })
                    {
                        // For each table the statement is assembled inside MySQL from
                        // INFORMATION_SCHEMA, and ccc is rebuilt as VARCHAR(45) only when it is
                        // shorter than 45. The rebuild keeps the column's character set,
                        // collation, nullability and default: a VARCHAR(20) NOT NULL DEFAULT '0'
                        // becomes VARCHAR(45) with the same collation, NOT NULL and DEFAULT '0'. A
                        // missing table or column leaves @s NULL, and IFNULL swaps in SELECT 1.
                        kv += "SET @s := (SELECT IF(`CHARACTER_MAXIMUM_LENGTH` < 45, "
                        + $"CONCAT('ALTER TABLE `', `TABLE_NAME`, '` MODIFY COLUMN `ccc` VARCHAR(45) "
                        + "CHARACTER SET ', `CHARACTER_SET_NAME`, ' COLLATE ', `COLLATION_NAME`, "
                        + "IF(`IS_NULLABLE` = 'NO', ' NOT NULL', ' NULL'), "
                        + "IF(`COLUMN_DEFAULT` IS NULL, '', CONCAT(' DEFAULT ', QUOTE(`COLUMN_DEFAULT`)))), "
                        + "'SELECT 1') FROM INFORMATION_SCHEMA.COLUMNS WHERE `TABLE_SCHEMA` = DATABASE() "
                        + $"AND `TABLE_NAME` = '{s}' AND `COLUMN_NAME` = 'ccc'); "
                        + "SET @s := IFNULL(@s, 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; "
                        + "DEALLOCATE PREPARE stmt; ";
                    }
                    await addcol("", "", kv, "", "", "5.2.0.95", "07-11-2026", 44);
                }
                if (upvr == "5.2.0.95")
                {//5.2.0.96
                    //Delivery management tables and their counter column.
                    await PelbeVanDeliveryOrders.EnsureTablesAsync("");
                    await PelbeVanDeliveryOrders.EnsureCounterColumnAsync("");
                    await addcol("", "", "", "", "", "5.2.0.96", "07-11-2026", 45);
                }
                if (upvr == "5.2.0.96")
                {//5.2.0.97 — Transport & Load Management.
                    Announce("Preparing Transport & Load Management…");
                    // Tables, counter columns and the expense date index are ensured in that order
                    // before the version write.
                    await PelbeVanTransport.EnsureTablesAsync("");
                    await PelbeVanTransport.EnsureCounterColumnsAsync("");
                    await PelbeVanTransport.EnsureExpenseDateIndexAsync("");
                    await addcol("", "", "", "", "", "5.2.0.97", "17-11-2026", 46);
                }
                if (upvr == "5.2.0.97")
                {//5.2.0.98 — batches.uid to VARCHAR(45) where it is not a character column.
                    // uid is changed only when its data type is not varchar or char. A missing
                    // column leaves NULL, which is replaced by SELECT 1.
                    string md = "SET @s := (SELECT IF(`DATA_TYPE` NOT IN ('varchar', 'char'), "
                    + "'ALTER TABLE `batches` MODIFY COLUMN `uid` VARCHAR(45) NOT NULL', "
                    + "'SELECT 1') FROM INFORMATION_SCHEMA.COLUMNS WHERE `TABLE_SCHEMA` = DATABASE() "
                    + "AND `TABLE_NAME` = 'batches' AND `COLUMN_NAME` = 'uid'); "
                    + "SET @s := IFNULL(@s, 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; ";
                    await addcol("", "", md, "", "", "5.2.0.98", "23-11-2026", 47);
                }
            }
            catch (Exception e)
            {
                // Shows the message of an exception raised in this frame. Deeper frames catch
                // their own exceptions, so this one still returns normally.
                MessageBox2.GetService().ShowE(e.Message);
            }

            // Re-reads the version rather than returning upvr, because recursion and inline steps
            // may have moved the stored version far past this frame's snapshot.
            return await PelbeVanDb.MySQLStringAsync("select `version` from `update`", "", false);
        }
        // ─── invoiceno counter helpers ─────────────────────────
        private static async Task<(string jobcard, string expense, string itemuid,
            string receipt, string payment, string contra, string journal)>
            GetInvoiceNoCounters()
        {
            // jobcard is copied from the invoicenoOrder counter. The others are the largest
            // existing value in their source table, with a fallback when the table has no rows: an
            // empty expence gives 1000.
            string jobcard = await PelbeVanDb.MySQLStringAsync("SELECT `invoicenoOrder` FROM `invoiceno` LIMIT 1", "", false);
            string expense = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`expid`),1000) FROM `expence`");
            string itemuid = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(UID),100000) FROM `items` LIMIT 1");
            string receipt = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`entryno`),100000) FROM `acctransaction` WHERE `Type`='Receipt' LIMIT 1");
            string payment = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`entryno`),100000) FROM `acctransaction` WHERE `Type`='Payment' LIMIT 1");
            string contra = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`entryno`),100000) FROM `acctransaction` WHERE `Type`='Contra' LIMIT 1");
            string journal = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`jvno`),100000) FROM `journal` LIMIT 1");
            return (jobcard, expense, itemuid, receipt, payment, contra, journal);
        }

        private static async Task SetInvoiceNoCounters(string jobcard, string expense, string itemuid,
            string receipt, string payment, string contra, string journal)
        {
            try
            {
                // The values are placed unquoted in the SET list, so each must read as a number;
                // only the row whose global_pref is '' is updated.
                await PelbeVanDb.MySQLWorkAsync($@"UPDATE `invoiceno` SET `jobcard` = {jobcard}, `expense` = {expense}, `itemuid` = {itemuid}, `receipt` = {receipt}, `payment` = {payment}, `contra` = {contra}, `journal` = {journal} WHERE `global_pref` = ''; ");
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE($"SyncInvoiceNoCounters: {ex.Message}"); }
        }

        /// <summary>
        /// Checks that the invoiceno rework and the column widenings of the previous two steps are
        /// in place, collecting one message per problem. Counter mismatches against freshly
        /// computed maxima are repaired on the spot, unless PelbeVanBaseLanes.SlotAsync reports a
        /// positive value; in that case they are neither repaired nor reported. Any remaining
        /// message shows a dialog and returns false, which keeps the version where it is.
        /// </summary>
        private static async Task<bool> Verify_5_2_0_70()
        {
            var errors = new System.Collections.Generic.List<string>();

            // Block 1: invoiceno counter setup (universal)
            var invoicenoCols = new[] { "global_pref", "exchange", "expense", "jobcard", "itemuid", "receipt", "payment", "contra", "journal" };
            // Each expected counter column is looked up by name; a missing one is reported but
            // does not stop the other checks.
            foreach (var col in invoicenoCols)
            {
                if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND COLUMN_NAME = '{col}'") == "0")
                    errors.Add($"invoiceno: missing column `{col}`");
            }
            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND INDEX_NAME = 'uk_global_pref'") == "0")
                errors.Add("invoiceno: missing unique key `uk_global_pref`");
            // Without the counter row there is nothing to compare, so the counter checks are
            // skipped and only the missing row is reported.
            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `invoiceno` WHERE `global_pref` = ''", "", false) == "0")
                errors.Add("invoiceno: no row found with global_pref = '' (counters not initialized)");
            else
            {
                string dbExpense = await PelbeVanDb.MySQLStringAsync("SELECT `expense` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1", "", false);
                string dbJobcard = await PelbeVanDb.MySQLStringAsync("SELECT `jobcard` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1", "", false);
                string dbItemuid = await PelbeVanDb.MySQLStringAsync("SELECT `itemuid` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1", "", false);
                string dbReceipt = await PelbeVanDb.MySQLStringAsync("SELECT `receipt` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1", "", false);
                string dbPayment = await PelbeVanDb.MySQLStringAsync("SELECT `payment` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1", "", false);
                string dbContra = await PelbeVanDb.MySQLStringAsync("SELECT `contra` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1", "", false);
                string dbJournal = await PelbeVanDb.MySQLStringAsync("SELECT `journal` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1", "", false);
                // CONVERT to SIGNED makes MAX numeric on the now-text columns. As strings, '999'
                // beats '1000'; as numbers, 1000 wins.
                string actualExpense = (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`expid`, SIGNED)),1000) FROM `expence`", "", false));
                string actualItemuid = (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`UID`, SIGNED)),10000) FROM `items` LIMIT 1", "", false));
                string actualReceipt = (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`entryno`, SIGNED)),100000) FROM `acctransaction` WHERE `Type`='Receipt' LIMIT 1", "", false));
                string actualPayment = (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`entryno`, SIGNED)),100000) FROM `acctransaction` WHERE `Type`='Payment' LIMIT 1", "", false));
                string actualContra = (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`entryno`, SIGNED)),100000) FROM `acctransaction` WHERE `Type`='Contra' LIMIT 1", "", false));
                string actualJournal = (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`jvno`, SIGNED)),100000) FROM `journal` LIMIT 1", "", false));

                bool needsRepair = false;
                // Compared as strings, exactly as MySQL returns them, so a stored counter of 1000
                // matches an expected 1000.
                if (dbExpense != actualExpense) { errors.Add($"invoiceno: `expense` is {dbExpense}, expected {actualExpense}"); needsRepair = true; }
                if (dbItemuid != actualItemuid) { errors.Add($"invoiceno: `itemuid` is {dbItemuid}, expected {actualItemuid}"); needsRepair = true; }
                if (dbReceipt != actualReceipt) { errors.Add($"invoiceno: `receipt` is {dbReceipt}, expected {actualReceipt}"); needsRepair = true; }
                if (dbPayment != actualPayment) { errors.Add($"invoiceno: `payment` is {dbPayment}, expected {actualPayment}"); needsRepair = true; }
                if (dbContra != actualContra) { errors.Add($"invoiceno: `contra` is {dbContra}, expected {actualContra}"); needsRepair = true; }
                if (dbJournal != actualJournal) { errors.Add($"invoiceno: `journal` is {dbJournal}, expected {actualJournal}"); needsRepair = true; }

                // With a positive slot value, the counter mismatches are dropped from the report
                // and nothing is rewritten.
                if (needsRepair && await PelbeVanBaseLanes.SlotAsync("") > 0)
                {
                    errors.RemoveAll(e => e.StartsWith("invoiceno: `", StringComparison.Ordinal));
                    needsRepair = false;
                }

                if (needsRepair)
                {
                    // The repaired mismatches stay in errors, so a run that repairs still returns
                    // false and shows the dialog. The next run finds the counters equal and
                    // passes.
                    await PelbeVanDb.MySQLWorkAsync($@"UPDATE `invoiceno` SET `expense` = {actualExpense}, `itemuid` = {actualItemuid}, `receipt` = {actualReceipt}, `payment` = {actualPayment}, `contra` = {actualContra}, `journal` = {actualJournal} WHERE `global_pref` = ''");
                    MessageBox2.GetService().ShowI("5.2.0.70: Repaired invoiceno counter values");
                }
            }

            // Block 2: varchar widening
            var varcharWidened = new[]
            {
                ("items", "UID"),
                ("codeadv", "maincode"), ("sales_items", "ItemID"), ("sales_items", "Cosid"),
                ("sales_items", "Biller"), ("sales_items", "Cashier"), ("sales_items", "AgentId"),
                ("sales_items", "agent"), ("sales_items_temp", "ItemID"), ("sales_items_temp", "Cosid"),
                ("sales_items_temp", "Biller"), ("sales_items_temp", "Cashier"),
                ("sales_items_temp", "AgentId"), ("sales_items_temp", "agent"), ("orders", "ItemID"),
                ("orders", "Cosid"), ("orders", "Biller"), ("orders", "Cashier"), ("orders", "AgentId"),
                ("orders", "agent"), ("estimate", "ItemID"), ("estimate", "Cosid"), ("estimate", "Biller"),
                ("estimate", "Cashier"), ("estimate", "AgentId"), ("estimate", "agent"),
                ("staff_register", "id"), ("staff_register", "idstaff_register"), ("supplier", "SupplierId"),
                ("expence", "expid"), ("acctransaction", "entryno"), ("journal", "jvno"),
                ("staff_wage_config", "staff_id"), ("reorderlevel", "uid")
            };
            foreach (var (table, column) in varcharWidened)
            {
                // COLUMN_TYPE must read exactly varchar(45); an empty result means the table or
                // column does not exist.
                string type = await PelbeVanDb.MySQLStringAsync($"SELECT COLUMN_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{table}' AND COLUMN_NAME = '{column}'", "", false);
                if (string.IsNullOrEmpty(type))
                    errors.Add($"{table}: column `{column}` not found");
                else if (type != "varchar(45)")
                    errors.Add($"{table}.{column}: type is `{type}`, expected `varchar(45)`");
            }

            // Block 3: staff_jobtitle dept
            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_jobtitle' AND COLUMN_NAME = 'dept'") == "0")
                errors.Add("staff_jobtitle: missing column `dept`");

            // Block 4: customer.slno
            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'customer' AND COLUMN_NAME = 'slno'") == "0")
                errors.Add("customer: column `slno` not found (rename from `idd` may have failed)");

            // Any entry, including repaired counter mismatches, fails the verification and leaves
            // the stored version at 5.2.0.69.
            if (errors.Count > 0)
            {
                var msg = "5.2.0.70 Verification found issues:\n" + string.Join("\n", errors) + "\n\nRestart PelbeVan to continue.";
                await MessageBox2.GetService().ShowMD(msg, "", MessageBoxButton.OK, MessageBoxImage.None);
                return false;
            }

            MessageBox2.GetService().ShowS("5.2.0.70: All 5.2.0.68 & 5.2.0.69 changes verified successfully");
            return true;
        }

        /// <summary>
        /// Fills preproduction.production_id for rows that have none, first from
        /// moredetails.ProductionId and then by numbering the rest from the invoiceno.production
        /// counter. Each stage returns early once no empty production_id remains. Any exception is
        /// shown rather than thrown.
        /// </summary>
        public static async Task MoveProductionIdToNewColumn()
        {
            try
            {

                // Returns at once when no row has an empty production_id, so a second run does
                // nothing.
                if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM preproduction WHERE `production_id` = '';") == "0")
                    return;
                // A missing ProductionId key gives NULL, which COALESCE turns into 'UNKNOWN', so
                // that row is skipped. Rows that have the key get its unquoted value.
                await PelbeVanDb.MySQLWorkAsync($"UPDATE `preproduction` SET `production_id` = JSON_UNQUOTE(`moredetails`->'$.ProductionId') WHERE COALESCE(`moredetails`->'$.ProductionId', 'UNKNOWN') != 'UNKNOWN' ;");
                if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM preproduction WHERE `production_id` = '';") == "0")
                    return;

                // Ordering by id makes the new numbers follow row order.
                string selectMissingProductionIdsQuery = "SELECT `id` FROM preproduction WHERE `production_id` = '' ORDER BY `id` ;";
                List<string> _ids = [];
                bool count = false;
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(selectMissingProductionIdsQuery, r => new Preproduction
                {
                    Id = r.GetInt32("id"),
                }))
                {
                    count = true;
                    _ids.Add(row.Id.ToString());
                }
                if (!count)
                    return;
                if (!_ids.Any())
                    return;

                // Rows are numbered from the counter plus one: with production 1000 and remaining
                // ids 7 and 9, id 7 gets 1001 and id 9 gets 1002.
                int pid = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT `production` FROM `invoiceno`;"));
                int _Tempid = pid;
                List<string> _updatePrd = [];
                foreach (var _id in _ids)
                {
                    _Tempid++;
                    // Each numbered row also gets a moredetails entry holding an empty JSON
                    // object; the doubled braces in the interpolated string produce {}.
                    _updatePrd.Add($"UPDATE `preproduction` SET `production_id` = '{_Tempid}' WHERE `id` = '{_id}'; " +
                        $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{{}}', 'preproduction', 'production', '{_Tempid}');");
                }
                // All updates and the counter write, 1002 in that example, are sent as one batch.
                if (_Tempid != pid)
                {
                    string sql = string.Join(" ", _updatePrd);
                    await PelbeVanDb.MySQLWorkAsync($"{sql} UPDATE `invoiceno` SET `production` = '{_Tempid}';");
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        /// <summary>
        /// Converts every login whose log_v is v1 or empty: the stored pwd is encrypted and the row
        /// is marked v2. Rows already at v2 are not read again, so a second run changes nothing.
        /// The updates are collected while streaming and sent in one batch after the reader is
        /// done.
        /// </summary>
        public static async Task EncryptLoginPasswords()
        {
            var _updateQueries = new List<string>();
            await foreach (var row in PelbeVanDb.MySQLStreamAsync($"SELECT `id`, `pwd` FROM `login` WHERE `log_v` = 'v1' OR `log_v` ='';", r => new Login
            {
                Id = r.GetInt32("id"),
                Pwd = r.GetString("pwd")
            }))
            {
                var encryptV2 = ZendeRixHelper.Encrypt(row.Pwd!, "ENCRYPTION_KEY_PLACEHOLDER");
                // Each update is keyed by the numeric id and sets the new text and v2 together, so
                // a row is never left with encrypted text but a v1 mark.
                _updateQueries.Add(string.Format(@$"UPDATE `login` SET `pwd` = '{encryptV2}', `log_v` = 'v2' WHERE `id` = {row.Id};"));
            }

            if (_updateQueries.Any())
            {
                // Nothing is sent when no row needed conversion.
                await PelbeVanDb.MySQLWorkAsync(string.Join(" ", _updateQueries));
            }
        }

        /// <summary>
        /// For each preproduction row, loads the recipe lines of its produced item from production,
        /// joined to items for name and prices. It stores them as a serialised productionMore in
        /// the row's moredetails. Rows whose item has no recipe lines are left unchanged. An error
        /// on one row is shown and the loop moves on to the next.
        /// </summary>
        private static async Task AddMoreToPrevProduction()
        {
            await foreach (var row in PelbeVanDb.MySQLStreamAsync("SELECT * FROM preproduction ", r => new Preproduction
            {
                Id = r["id"] is DBNull ? null : Convert.ToInt32(r["id"]),
                ItemIDPre = r["ItemIDPre"] is DBNull ? "" : r["ItemIDPre"].ToString()!,
                QuantityPre = r["QuantityPre"] is DBNull ? "" : r["QuantityPre"].ToString()!
            }))
            {
                var _pid = row.Id!.ToString();
                var _PrdQty = row.QuantityPre;
                List<ProductionItemRow> _prodItems = new();
                // The LEFT OUTER JOIN keeps recipe lines whose ingredient has no items row; their
                // name and prices come back as empty strings.
                await foreach (var r in PelbeVanDb.MySQLStreamAsync("SELECT p.`ingredient_id`,`prd_id`, p.`ingredient_qty`, i.`Name`, i.`BuyingPrice`, i.`SellingPrice`, i.`VAT` FROM `production` p LEFT OUTER JOIN `items` i ON p.`ingredient_id`=i.`UID` WHERE `prd_id`='" + PelbeVanDb.MEs(row.ItemIDPre ?? "") + "'  ", r => new ProductionItemRow
                {
                    IngredientId = r["ingredient_id"] is DBNull ? "" : r["ingredient_id"].ToString()!,
                    PrdId = r["prd_id"] is DBNull ? "" : r["prd_id"].ToString()!,
                    IngredientQty = r["ingredient_qty"] is DBNull ? "" : r["ingredient_qty"].ToString()!,
                    Name = r["Name"] is DBNull ? "" : r["Name"].ToString()!,
                    BuyingPrice = r["BuyingPrice"] is DBNull ? "" : r["BuyingPrice"].ToString()!,
                    SellingPrice = r["SellingPrice"] is DBNull ? "" : r["SellingPrice"].ToString()!,
                    VAT = r["VAT"] is DBNull ? "" : r["VAT"].ToString()!
                }))
                {
                    _prodItems.Add(r);
                }
                // Rows without recipe lines keep whatever moredetails they had.
                if (_prodItems.Count == 0)
                    continue;
                try
                {
                    productionMore moreprdOld = new productionMore();
                    moreprdOld.prePrd.Clear();
                    foreach (var _item in _prodItems)
                    {
                        moreprdOld.prePrd.Add(new PreProductionModel { uid = _item.IngredientId!, name = _item.Name!, qty = ZendeRixHelper.ToDouble(_item.IngredientQty!), bp = ZendeRixHelper.ToDouble(_item.BuyingPrice!), sp = ZendeRixHelper.ToDouble(_item.SellingPrice!), tx = ZendeRixHelper.ToDouble(_item.VAT!), PrdQty = ZendeRixHelper.ToDouble(_PrdQty) });
                    }
                    // The JSON is escaped with MEs before it is placed inside the quoted SQL
                    // value.
                    string MoreData = PelbeVanDb.MEs(JsonConvert.SerializeObject(moreprdOld));
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `preproduction` SET `moredetails` ='{MoreData}' WHERE `id` = '{_pid}'; ");

                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowE(ex.Message + "\nPreProduction Adding Error", "moredetails");
                }
            }
            return;
        }

        /// <summary>
        /// Returns, without running it, an ADD COLUMN statement when the column is missing and a
        /// MODIFY COLUMN statement when it exists. The default is always written in quotes: items,
        /// x, INT, 0, no extra, AFTER y and NotNull true give an ADD of x as INT NOT NULL DEFAULT
        /// '0' AFTER y.
        /// </summary>
        private static async Task<string> AddColumnOrAlter(string tbl, string column, string type, string defaultValue, string extra, String position, bool NotNull)
        {
            if (!await CheckMysqlCol("", tbl, column))
                return "ALTER TABLE `" + tbl + "` ADD COLUMN `" + column + "` " + type + " " + (NotNull ? "NOT NULL" : "") + " DEFAULT '" + defaultValue + "' " + extra + " " + position + ";";
            return "ALTER TABLE `" + tbl + "` MODIFY COLUMN `" + column + "` " + type + " " + (NotNull ? "NOT NULL" : "") + " DEFAULT '" + defaultValue + "' " + extra + " " + position + ";";
        }

        // Reports the step on the update progress display and shows it to the user.
        private static void Announce(string message)
        {
            DbUpdateProgress.MarkWork(
                message.StartsWith("Update ", StringComparison.Ordinal)
                    ? "Updating database to " + message.Substring("Update ".Length) + "…"
                    : message,
                message);
            // Every step announced this way also raises an info message to the user.
            MessageBox2.GetService().ShowI(message);
        }

        /// <param name="minBuild">Minimum client build this step requires (0 = none); written to
        /// update.min_build together with the new version.</param>
        private static async Task<bool> addcol(string tbl, string mode, string beforesql, string type, string postedsql, string ver, string date, int minBuild)
        {
            // The core step routine. mode names a column to add to tbl when it is missing, and
            // beforesql runs in the same batch as the version write, after that column add despite
            // its name. On success it re-enters UpdatePelbevan, so the rest of the chain runs
            // inside this call before it returns.
            Announce("Update" + ver);
            bool isSuccess = false;
            string _addAppBuild = string.Empty;
            // minBuild 5 appends ,`min_build`='5' to the SET list of the version write; 0 leaves
            // min_build unchanged.
            if (minBuild > 0)
                _addAppBuild = $",`min_build`='{minBuild}'";
            if (!string.IsNullOrEmpty(mode))
            {
                ColumnInfoRow? Field = null;
                // SHOW COLUMNS ... LIKE treats _ and % in the name as wildcards, so a name
                // containing an underscore can also match another column. The first row found
                // counts as present.
                await foreach (var r in PelbeVanDb.MySQLStreamAsync($"SHOW COLUMNS FROM `{tbl}` LIKE '{mode}';", r => new ColumnInfoRow
                {
                    Field = r["Field"] is DBNull ? "" : r["Field"].ToString()
                }))
                {
                    Field = r;
                    break;
                }
                if (Field == null)
                {
                    // The column is added in its own call before the batch. If that ALTER fails,
                    // neither the batch nor the version write runs, and the result is false.
                    if (await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `" + tbl + "` ADD COLUMN `" + mode + "` " + type + " NOT NULL;"))
                    {
                        postedsql += $"UPDATE `update` SET `version` = '{ver}',`Date`='{date}' {_addAppBuild};";
                        if (await PelbeVanDb.MySQLWorkAsync(beforesql + postedsql))
                        {
                            MessageBox2.GetService().ShowS("Updated " + ver);
                            // The recursive call runs every remaining step before isSuccess is
                            // set. A true result means this step's batch succeeded, not that the
                            // later steps did.
                            await UpdatePelbevan();
                            isSuccess = true;
                        }
                    }
                }
                else
                {
                    postedsql += $"UPDATE `update` SET `version` = '{ver}',`Date`='{date}' {_addAppBuild};";
                    // The column exists already, so only the batch and the version write are sent,
                    // then the chain continues in the same way.
                    if (await PelbeVanDb.MySQLWorkAsync(beforesql + postedsql))
                    {
                        MessageBox2.GetService().ShowS("Skip and Updated " + ver);
                        await UpdatePelbevan();
                        isSuccess = true;
                    }
                }
            }
            else
            {
                postedsql += $"UPDATE `update` SET `version` = '{ver}',`Date`='{date}' {_addAppBuild} ;";
                // With no beforesql, only the version write is sent; otherwise beforesql runs
                // first in the same batch.
                if (beforesql == "")
                {
                    if (await PelbeVanDb.MySQLWorkAsync(postedsql))
                    {
                        await UpdatePelbevan();
                        isSuccess = true;
                    }
                }
                else
                {
                    if (await PelbeVanDb.MySQLWorkAsync(beforesql + postedsql))
                    {
                        await UpdatePelbevan();
                        isSuccess = true;
                    }
                }
                // Reached on both outcomes of the batch above.
                MessageBox2.GetService().ShowS("Skip and Updated " + ver);
            }
            return isSuccess;
        }

        /// <summary>
        /// Appends the version write to sql1 and sends both as one batch. On success it shows a
        /// message and, when a SystemIDv2 is set, posts the new version. It does not call
        /// UpdatePelbevan, so the chain does not continue from here.
        /// </summary>
        private static async Task UpdateVertion(string Vertion, string sql1, string datex)
        {
            Announce("Update" + Vertion);
            sql1 = sql1 + "UPDATE `update` SET `version` = '" + Vertion + "',`Date`='" + datex + "'; ";
            if (await PelbeVanDb.MySQLWorkAsync(sql1))
            {
                string systemId = SettingsModel._PelbevanSet?.SystemIDv2 ?? "";
                if (systemId.Length > 0)
                {
                    cu<string, string, string> versionInfo = new cu<string, string, string>(systemId, Vertion.Replace(".", ""), DateTime.Now.ToString("dd-MM-yyyy"));
                    try
                    {
                        // A failed post is ignored and does not affect the version already
                        // recorded.
                        await ZendeRixHelper.RestPost("pelbevan_ver_update", versionInfo, "", 0, false);
                    }
                    catch { }
                }
                MessageBox2.GetService().ShowS("Updated " + Vertion);
            }
            else
                MessageBox2.GetService().ShowE("Update " + Vertion + " Error");
        }

        /// <summary>
        /// Returns true only when INFORMATION_SCHEMA returns exactly colname. MySQL matches the
        /// name without regard to case but returns the stored spelling, and the C# comparison is
        /// case-sensitive, so callers must pass the stored spelling.
        /// </summary>
        private static async Task<bool> CheckMysqlCol(string Database, string tablename, string colname)
        {
            // An empty Database targets the connection's current schema; otherwise the given name
            // is placed in quotes as the schema.
            string schema = string.IsNullOrEmpty(Database) ? " TABLE_SCHEMA = DATABASE() AND " : " TABLE_SCHEMA ='" + Database + "' AND ";
            string found = await PelbeVanDb.MySQLStringAsync("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE " + schema + "  TABLE_NAME ='" + tablename + "' AND  COLUMN_NAME = '" + colname + "' ", "", false);
            if (colname == found)
                return true;
            return false;
        }

        public static async Task<int> FindAppBuildNo()
        {
            // When min_build converts to 0, the result is the running build plus one: with
            // CurrentAppBuld 40 it returns 41. Otherwise it returns the stored minimum.
            int build = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT `min_build` FROM `update`;", "", false));
            if (build == 0)
                build = PelbevanPref._runtime.CurrentAppBuld + 1;
            return build;
        }

        /// <summary>
        /// Adds created_at and updated_at to each listed table where they are missing; ON UPDATE
        /// CURRENT_TIMESTAMP makes MySQL refresh updated_at on every changed row. Each table has
        /// its own try, so a table that does not exist only skips itself.
        /// </summary>
        private static async Task AddAuditColumnsToAllTables()
        {
            foreach (string tbl in _allTables)
            {
                try
                {
                    if (!await CheckMysqlCol("", tbl, "created_at"))
                        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `" + tbl + "` ADD COLUMN `created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP;");
                    if (!await CheckMysqlCol("", tbl, "updated_at"))
                        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `" + tbl + "` ADD COLUMN `updated_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP;");
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies each table's existing business date into created_at and updated_at. The columns
        /// were just added with DEFAULT CURRENT_TIMESTAMP, so until this runs they hold the time of
        /// the ALTER.
        /// </summary>
        private static async Task BackfillCreatedAtFromExistingDates()
        {
            var dateTimeTables = new[]
            {
                ("sales_items", "Date", "Time"), ("sales_items_temp", "Date", "Time"),
                ("orders", "Date", "Time"), ("estimate", "Date", "Time")
            };
            foreach (var (table, dateCol, timeCol) in dateTimeTables)
            {
                try
                {
                    // Date and Time are combined with TIMESTAMP, and an empty Time becomes
                    // midnight. Setting updated_at explicitly stops ON UPDATE from stamping it
                    // with the current time.
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `{table}` SET `created_at` = TIMESTAMP(`{dateCol}`, COALESCE(NULLIF(`{timeCol}`,''), '00:00:00')), " +
                        $"`updated_at` = TIMESTAMP(`{dateCol}`, COALESCE(NULLIF(`{timeCol}`,''), '00:00:00')) WHERE `{dateCol}` IS NOT NULL;");
                }
                catch { }
            }

            // These tables hold a plain date, so created_at becomes midnight of that day.
            var dateTables = new[]
            {
                ("acctransaction", "date"), ("agentac", "Date"), ("cheque_managemrnt", "date"),
                ("customerpoint", "date"), ("expence", "Date"), ("journal", "Date"), ("opening", "date"),
                ("poslog", "date"), ("purchaserequesition", "Date"), ("serviceadd", "date"),
                ("stocktransfer", "transferdate"), ("staff_attendance", "att_date"), ("accounts", "OpDate"),
                ("customer", "openingDate"), ("items", "dated"), ("staff_register", "joindate"),
                ("supplier", "OpeningDate"), ("batches", "mfg")
            };
            foreach (var (table, dateCol) in dateTables)
            {
                try
                {
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `{table}` SET `created_at` = `{dateCol}`, `updated_at` = `{dateCol}` WHERE `{dateCol}` IS NOT NULL;");
                }
                catch { }
            }

            // These tables already hold a full date and time, which is copied as it is.
            var dateTimeColumnTables = new[]
            {
                ("complaints", "dated"), ("daily_closing", "closing_date"), ("goodsreceipt", "Date"),
                ("inventory", "Date"), ("lpo", "Date"), ("preproduction", "date"),
                ("centralsyncactivity", "sync_time"), ("sycdown", "time"), ("galnorio_inbox", "received_at"),
                ("attendance_logs", "punch_time")
            };
            foreach (var (table, dateCol) in dateTimeColumnTables)
            {
                try
                {
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `{table}` SET `created_at` = `{dateCol}`, `updated_at` = `{dateCol}` WHERE `{dateCol}` IS NOT NULL;");
                }
                catch { }
            }

            try
            {
                // offers carries its own created and updated columns, which are copied one at a
                // time.
                await PelbeVanDb.MySQLWorkAsync("UPDATE `offers` SET `created_at` = `CreatedDate` WHERE `CreatedDate` IS NOT NULL;");
                await PelbeVanDb.MySQLWorkAsync("UPDATE `offers` SET `updated_at` = `UpdatedDate` WHERE `UpdatedDate` IS NOT NULL;");
            }
            catch { }

            try
            {
                // For userlog only created_at is taken from time.
                await PelbeVanDb.MySQLWorkAsync("UPDATE `userlog` SET `created_at` = `time` WHERE `time` IS NOT NULL;");
            }
            catch { }
        }

        private static async Task AddCreatedAtIndexes()
        {
            var indexedTables = new[] { "acctransaction", "sales_items", "sales_items_temp", "orders", "estimate", "expence", "journal", "goodsreceipt", "inventory", "lpo", "stocktransfer", "opening", "cheque_managemrnt", "customerpoint", "agentac" };
            foreach (string tbl in indexedTables)
            {
                try
                {
                    // Index names follow idx_<table>_created_at, such as idx_journal_created_at.
                    // Each is checked before adding, so a second run does not fail on a duplicate.
                    string idxName = "idx_" + tbl + "_created_at";
                    if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{tbl}' AND INDEX_NAME = '{idxName}'", "", false) == "0")
                        await PelbeVanDb.MySQLWorkAsync($"ALTER TABLE `{tbl}` ADD INDEX `{idxName}` (`created_at`);");
                }
                catch { }
            }
        }

        /// <summary>
        /// Every table that receives audit columns; a listed table that does not exist in a given
        /// database is skipped by the per-table catch.
        /// </summary>
        private static readonly string[] _allTables = new string[]
        {
            "accgroupmain", "accgroups", "account_balance", "accounts", "acctransaction", "activities", "agent", "agentac",
            "attendance_logs", "batches", "brand", "category", "centralsyncactivity", "cheque_managemrnt", "codeadv", "company",
            "complaints", "cost_centres", "customer", "customergroup", "customerpoint", "daily_closing", "damagestatusadd", "deals",
            "estimate", "expence", "goodsreceipt", "inventory", "invoiceno", "items", "itemvariant", "jobcard", "journal", "leads",
            "location", "login", "lpo", "maincat", "message_templates", "moredetails", "offers", "opening", "orders", "poslog",
            "powerof", "powers", "preproduction", "production", "purchaserequesition", "quntityin", "reorderlevel", "sales_items",
            "sales_items_temp", "serviceadd", "servicestatusadd", "shift_master", "pelbevan_pref", "sincareports", "staff_attendance",
            "staff_jobtitle", "staff_register", "staff_wage_config", "staff_workflow", "stock_available", "stocktransfer",
            "stocktransferv2", "subcat", "supplier", "syc", "sycdown", "update", "userlog", "galnorio_inbox", "galnorio_outbox"
        };

        // Host part of a PROCESSLIST HOST value ("host:port").
        internal static string HostOnly(object v)
        {
            // A value such as name:port yields name; a DBNull value yields an empty string.
            if (!(v is DBNull))
                return v.ToString().Split(':')[0];
            return "";
        }

        // Guarded ADD COLUMN that does nothing when the column already exists.
        internal static string AddColumnIfMissingSql(string table, string column, string definition)
        {
            // definition is placed inside a single-quoted SQL string, so literal quotes in it must
            // be doubled: VARCHAR(255) NOT NULL DEFAULT '''' executes as DEFAULT ''.
            return $"SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS " +
                $"WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{table}' AND COLUMN_NAME = '{column}'); " +
                $"SET @s := IF(@cnt = 0, 'ALTER TABLE `{table}` ADD COLUMN `{column}` {definition}', 'SELECT 1'); " +
                $"PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
        }

        /// <summary>
        /// Ran is false only when the lock could not be taken. From is the version before the chain
        /// and To is the version read afterwards.
        /// </summary>
        public sealed record UpdateRun(bool Ran, string From, string To, string Note);
    
        /// <summary>
        /// Read once, when the class is first used. Later changes to PelbeVanDb.strProvider are not
        /// seen.
        /// </summary>
        static string? _currentDbName = PelbeVanSettingsHelper.ExtractDataFromConnectionString(PelbeVanDb.strProvider, ZendeRix.Constants.MySqlConnStringNodes.database);



        /// <summary>
        /// The same guarded ADD COLUMN as AddColumnIfMissingSql, laid out over several lines;
        /// definition follows the same rule of doubled quotes.
        /// </summary>
        internal static string AddColumnIfMissing(string table, string column, string definition)
        {
            return $@"
SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{table}' AND COLUMN_NAME = '{column}');
SET @s := IF(@cnt = 0, 'ALTER TABLE `{table}` ADD COLUMN `{column}` {definition}', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
        }
}
}
