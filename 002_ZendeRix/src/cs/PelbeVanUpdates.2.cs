/*
 * Brings a MySQL schema forward one numbered step at a time, using the version string in the
 * `update` table as the cursor. UpdatePelbevan reads that string once and runs the block whose
 * label matches it. Most blocks hand their SQL to addcol, which appends the version write, runs
 * the batch and then calls UpdatePelbevan again, so one outer call walks the chain by recursion.
 * Some steps go through UpdateVertion or run SQL directly, which ends the pass and leaves the next
 * step for a later call. The helpers seed and verify the counters in `invoiceno`, move JSON data
 * into new columns, and add audit timestamps to a fixed list of tables.
 */
using ClosedXML.Excel;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs.Backup;
using ZendeRix.Models;
using ZendeRix.Models.PProduction;
using ZendeRix.Models.Sealed;
using ZendeRix.Printings;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static ZendeRix.cs.PelbeVanLicense;
using static ZendeRix.Models.HoldBill;
using static ZendeRix.Models.SyncTables;
using static ZendeRix.SincHandlers;
using static ZendeRix.SincHandlers.SincHandlers2;




namespace ZendeRix.cs
{
    /// <summary>
    /// Holds no state besides the cached database name. The methods read and change the schema
    /// through PelbeVanDb, and most of them report progress with MessageBox2 dialogs, so a step
    /// shows messages even when it changes nothing.
    /// </summary>
    public static class PelbeVanUpdates
    {
        /// <summary>
        /// Read once, when the class is first used. Later changes to PelbeVanDb.strProvider are not
        /// seen.
        /// </summary>
        static string? _currentDbName = PelbeVanSettingsHelper.ExtractDataFromConnectionString(PelbeVanDb.strProvider, ZendeRix.Constants.MySqlConnStringNodes.database);

        public static async Task<string> UpdatePelbevan()
        {
            // One catch covers every block at this level. Each nested call has its own try, so an
            // exception deep in the chain is shown at that depth, and the outer calls then go on
            // with whatever statements follow their addcol call.
            try
            {
                // `upvr` is read once and is not read again in this call. For that reason, after a
                // step writes a new version, the later if-blocks in the same call do not match
                // unless upvr is reassigned by hand.
                string upvr = await PelbeVanDb.MySQLStringAsync("select `version` from `update`");
                // An empty result is treated as a database that has never been versioned. The
                // block creates the table, applies any raw SQL from the settings file and records
                // version 5.0.
                if (upvr == "")
                {
                    //create update table
                    await PelbeVanDb.MySQLWorkAsync("CREATE TABLE IF NOT EXISTS `update` (`id` INT NOT NULL AUTO_INCREMENT,`Date` VARCHAR(45) NOT NULL,`version` VARCHAR(45) NOT NULL,PRIMARY KEY(`id`));");

                    //update SQL
                    string filePath1 = "settings/RawSqlFix.json";
                    // The settings SQL file is optional. Without it, this pass only creates the
                    // table and the first version row.
                    if (File.Exists(filePath1))
                    {
                        // Each entry's Value is one SQL text, run in list order. The boolean
                        // result of each run is ignored, so a failing entry does not stop the
                        // later ones, and the "Updated" message appears after the loop either way.
                        SettingsModel.CList? data = JsonConvert.DeserializeObject<SettingsModel.CList>(File.ReadAllText(filePath1));
                        foreach (SettingsModel.CNode row in data.Data)
                        {
                            await PelbeVanDb.MySQLWorkAsync(row.Value);
                        }
                        MessageBox2.GetService().ShowS("Updated");
                    }

                    // upvr is still empty after this insert, so the 5.0 block does not run in this
                    // pass. The next call of UpdatePelbevan starts there.
                    await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `update` ( `Date`, `version`) VALUES ( '16-Nov-21', '5.0');");

                }

                // Builds its own batch, with the version write at the end, and recurses by hand
                // only when the batch succeeds. On failure the version stays at 5.0, an error is
                // shown, and the next call to UpdatePelbevan enters this block again.
                if (upvr == "5.0")
                {

                    MessageBox2.GetService().ShowI("Update 5.0.0.2");



                    string sql = $" ALTER TABLE  `category` ADD COLUMN `Printer` VARCHAR(105) NOT NULL AFTER `Aliascat`;" +
                                 $" ALTER TABLE `inventory` ADD COLUMN `free` DOUBLE NOT NULL AFTER `Notes`;" +
                                 $"UPDATE `update` SET `version` = '5.0.0.2',`Date`='26-Nov-21';";
                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.0.0.2");
                        await UpdatePelbevan();
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Update 5.0.0.2 Error");
                    }
                }
                //5.0.0.2
                if (upvr == "5.0.0.2")
                {

                    // addcol probes `invoiceno` for `invoicenoOrder` and adds it as INT NOT NULL
                    // only when no column matches. When the column exists, the step only records
                    // 5.0.0.3. Either way a successful batch starts the next pass.
                    await addcol("invoiceno", "invoicenoOrder", "", "INT", "", "5.0.0.3", "28-Nov-2");
                }

                //5.0.0.3
                if (upvr == "5.0.0.3")
                {

                    // The `status` column comes from the type argument. The Description change is
                    // passed as postedsql, which addcol runs after the empty beforesql and before
                    // its own version write, so all of it goes in one batch.
                    await addcol("powers", "status", "", "VARCHAR(20)", $"ALTER TABLE `items` CHANGE COLUMN `Description` `Description` MEDIUMTEXT CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL;", "5.0.0.4", "30-Nov-21");
                }

                //5.0.0.4
                if (upvr == "5.0.0.4")
                {
                    // With empty table and column names, addcol skips the column probe. It then
                    // runs beforesql followed by the version write as one batch, so both CREATE
                    // TABLE statements and the new version stand or fall together.
                    await addcol("", "",
                        $"CREATE TABLE  IF NOT EXISTS `leads` (`id` int NOT NULL AUTO_INCREMENT, `moredetails` json NOT NULL, PRIMARY KEY (`id`)) ENGINE=InnoDB AUTO_INCREMENT=1 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci;\r\n" +
                        "CREATE TABLE  IF NOT EXISTS `complaints` (`id` INT NOT NULL AUTO_INCREMENT, `cust_id` VARCHAR(10) NULL, `cust_name` VARCHAR(45) NULL, `moredetails` JSON NULL, `status` VARCHAR(20) NULL, `dated` DATETIME NULL, PRIMARY KEY(`id`));",
                        "", "", "5.0.0.5", "04-Dec-21");
                }

                //5.0.0.5
                if (upvr == "5.0.0.5")
                {

                    // The ALTER is appended only when CheckMysqlCol reports `PayeeName` missing.
                    // If it is present, sql1 stays empty and UpdateVertion records only the
                    // version.
                    string sql1 = "";

                    if (await CheckMysqlCol("", "expence", "PayeeName") == false)
                    {
                        sql1 = sql1 + $"ALTER TABLE `expence` ADD COLUMN `PayeeName` VARCHAR(45) NOT NULL AFTER `md`;";
                    }

                    // UpdateVertion does not call UpdatePelbevan, so the pass ends after this step.
                    UpdateVertion("5.0.0.6", sql1, "04-Dec-21");
                }

                //5.0.0.6
                if (upvr == "5.0.0.6")
                {
                    MessageBox2.GetService().ShowI("Update 5.0.0.7");



                    string sql = $"UPDATE sales_items INNER JOIN items ON sales_items.ItemID = items.UID SET sales_items.Wholesale = items.BuyingPrice WHERE sales_items.Wholesale = '0';" +
                                 $"UPDATE `update` SET `version` = '5.0.0.7',`Date`='23-Dec-21'; ";
                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.0.0.7");
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Update 5.0.0.7 Error");
                    }
                }


                //5.0.0.7
                if (upvr == "5.0.0.7")
                {
                    MessageBox2.GetService().ShowI("Update 5.0.0.8");



                    // Widens Narration to 250 characters. As in the block before, the pass stops
                    // here whether or not the batch succeeds, and the version write is in the same
                    // batch as the ALTER.
                    string sql = $"ALTER TABLE `journal` CHANGE COLUMN `Narration` `Narration` VARCHAR(250) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL;" +
                                 $"UPDATE `update` SET `version` = '5.0.0.8',`Date`='04-Jan-22'; ";
                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.0.0.8");
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Update 5.0.0.8 Error");
                    }
                }


                //5.0.0.8
                if (upvr == "5.0.0.8")
                {
                    MessageBox2.GetService().ShowI("Update 5.0.0.9");



                    // The CREATE has no IF NOT EXISTS. If `goodsreceipt` already exists, the batch
                    // reports failure, the error dialog is shown and the version stays at 5.0.0.8.
                    // A later step drops this table and recreates it with a different shape.
                    string sql = $"CREATE TABLE `goodsreceipt` (\r\n                          `id` int NOT NULL AUTO_INCREMENT,\r\n                          `RefNo` varchar(45) CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci NOT NULL,\r\n                          `Date` date NOT NULL,\r\n                          `RefDate` date NOT NULL,\r\n                          `SupplierName` varchar(45) CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci NOT NULL,\r\n                          `NoofItems` varchar(45) CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci NOT NULL,\r\n                          `Remarks` varchar(45) CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci NOT NULL,\r\n                          `AmountGR` varchar(45) NOT NULL,\r\n                          PRIMARY KEY(`id`)\r\n                        ) ENGINE = InnoDB AUTO_INCREMENT = 2 DEFAULT CHARSET = utf8; " +
                                 $"UPDATE `update` SET `version` = '5.0.0.9',`Date`='28-Jan-22'; ";
                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.0.0.9");
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Update 5.0.0.9 Error");
                    }
                }

                //5.0.0.9
                if (upvr == "5.0.0.9")
                {
                    MessageBox2.GetService().ShowI("Update 5.0.0.10");



                    // Adds `id` as INT NOT NULL FIRST, so the existing rows first hold 0. The loop
                    // below then gives each one a real number taken from the account counter.
                    string sql = $"ALTER TABLE `staff_register` " +
                                 $"            ADD COLUMN `id` INT NOT NULL FIRST,\r\n" +
                                 $"            ADD COLUMN `moredetails` JSON NOT NULL,\r\n" +
                                 $"            ADD COLUMN `status` VARCHAR(15) NOT NULL; " +
                                 $"UPDATE `update` SET `version` = '5.0.0.10',`Date`='08-Feb-22'; ";

                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.0.0.10");
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Update 5.0.0.10 Error");
                    }

                    // Runs after the ALTER whether or not it succeeded. Each staff row gets the
                    // next account number. With Accno at 500, the first row's id becomes 501 and
                    // Accno moves to 501; the next row gets 502. The id is written before Accno is
                    // raised, and Accno is raised only when the id update succeeded.
                    await foreach (StaffRegister row in PelbeVanDb.MySQLStreamAsync<StaffRegister>("SELECT * FROM `staff_register`", r => new StaffRegister
                    {
                        IdstaffRegister = r["idstaff_register"] is DBNull ? null : r["idstaff_register"].ToString(),
                        FnameStaff = r["fname_staff"] is DBNull ? "" : r["fname_staff"].ToString(),
                        LnameStaff = r["lname_staff"] is DBNull ? "" : r["lname_staff"].ToString()
                    }))
                    {
                        if (await PelbeVanDb.MySQLWorkAsync($"UPDATE `staff_register` SET `id` = (SELECT Accno+1 AS 'ID' FROM `invoiceno` LIMIT 1) WHERE(`idstaff_register` = '{row.IdstaffRegister}' );"))
                        {
                            if (await PelbeVanDb.MySQLWorkAsync($"UPDATE `invoiceno` SET `Accno`=Accno+1 "))
                            {
                                MessageBox2.GetService().ShowI($"User details for {row.FnameStaff} {row.LnameStaff} updated!", "User updated.");
                            }
                        }
                    }

                }

                //5.0.0.10
                if (upvr == "5.0.0.10")
                {
                    await addcol("expence", "md", "", "VARCHAR(20)", "", "5.0.0.11", "11-Feb-22");
                }

                //5.0.0.11
                if (upvr == "5.0.0.11")
                {

                    await addcol("invoiceno", "invoicenoD", "", "INT", "", "5.0.0.12", "26-Feb-22");
                }

                //5.0.0.12
                if (upvr == "5.0.0.12")
                {

                    // Copies BuyingPrice into cost only where cost is 0 and BuyingPrice is
                    // positive. Items that already have a cost, or that have no buying price, are
                    // left alone.
                    await addcol("", "", $"UPDATE `items` SET `cost` = `BuyingPrice` WHERE (`cost` = 0 AND `BuyingPrice`>0);", "", "", "5.1.0.1", "04-Mar-22");
                }

                //5.1.0.1
                if (upvr == "5.1.0.1")
                {

                    // INSERT IGNORE leaves an existing account with id -3 as it is. Expense rows
                    // with an empty Payee are then pointed at that account in the same batch, so
                    // no expense row is left without a payee account.
                    await addcol("", "", $"INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`taxble`,`TaxRegNo`,`OpDate`) VALUES('-3', 'Counter Expenses', '', '15', '', '',\r\n                            '', '168', 'False', '', '2022-03-05');UPDATE `expence` SET `Payee` = '-3' WHERE (`Payee` = '');", "", "", "5.1.0.2", "04-Mar-22");
                }

                //5.1.0.2
                if (upvr == "5.1.0.2")
                {
                    await addcol("expence", "moredetails", "", "JSON", "", "5.1.0.3", "12-Mar-22");
                }

                //5.1.0.3
                if (upvr == "5.1.0.3")
                {
                    // Both column changes are in one ALTER, so they succeed or fail together, and
                    // the version moves only if that statement succeeds.
                    await addcol("", "", $"ALTER TABLE `sales_items_temp` CHANGE COLUMN `Disc` `Disc` DOUBLE NOT NULL ,CHANGE COLUMN `Vat` `Vat` DOUBLE NOT NULL ;", "", "", "5.1.0.4", "28-Mar-22");
                }


                //5.1.0.4
                if (upvr == "5.1.0.4")
                {
                    await addcol("", "", $"ALTER TABLE `complaints` CONVERT TO CHARACTER SET utf8 COLLATE utf8_unicode_ci;\r\n" +
                                       $"ALTER TABLE `leads` CONVERT TO CHARACTER SET utf8 COLLATE utf8_unicode_ci;\r\n" +
                                       $"ALTER TABLE `goodsreceipt` CONVERT TO CHARACTER SET utf8 COLLATE utf8_unicode_ci;\r\n" +
                                       $"ALTER TABLE `update` CONVERT TO CHARACTER SET utf8 COLLATE utf8_unicode_ci;", "", "", "5.1.0.5", "29-Mar-22");
                }

                //5.1.0.5
                if (upvr == "5.1.0.5")
                {
                    // INSERT IGNORE means that running this again leaves an existing -4 row
                    // untouched. Only the version write then has an effect.
                    await addcol("", "", $"INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`,`subGroup`,`taxble`,`OpDate`) VALUES('-4', 'Round off', 'Round off', '15', '165', 'False', '0001-01-01');", "", "", "5.1.0.6", "05-Apr-22");
                }

                //5.1.0.6
                if (upvr == "5.1.0.6")
                {
                    MessageBox2.GetService().ShowI("Update 5.1.0.7");


                    string sql = $"ALTER TABLE `daily_closing` ADD COLUMN `moredetails` JSON NOT NULL,\r\n" +
                                 $"                CHANGE COLUMN `id_closing` `id_closing` INT NOT NULL AUTO_INCREMENT FIRST; " +
                                 $" UPDATE `update` SET `version` = '5.1.0.7',`Date`='09-Apr-22'; ";

                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.1.0.7");
                        upvr = "5.1.0.7";
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Update 5.1.0.7 Error");
                    }
                }

                //5.1.0.7
                if (upvr == "5.1.0.7")
                {
                    MessageBox2.GetService().ShowI("Update 5.1.0.8");


                    // Links each login to a staff row by matching the login Name to the staff
                    // first name. Logins with no match keep the empty value of the new column.
                    // Neither CREATE TABLE has IF NOT EXISTS, so an existing table makes the batch
                    // report failure and upvr is not advanced.
                    string sql = $"ALTER TABLE `login` ADD COLUMN `staff_id` VARCHAR(20) NOT NULL AFTER `staff_power`;" +
                                 $" UPDATE `login` l, `staff_register` r SET l.`staff_id` = r.`idstaff_register` WHERE l.`Name`=r.`fname_staff`; " +
                                 $" CREATE TABLE `pelbevan_pref` ( `id` INT NOT NULL AUTO_INCREMENT, `mode` VARCHAR(45) NOT NULL, `moredetails` JSON NOT NULL, PRIMARY KEY(`id`)) ENGINE = InnoDB DEFAULT CHARACTER SET = utf8 COLLATE = utf8_bin;" +
                                 $" CREATE TABLE `jobcard` (`id` INT NOT NULL AUTO_INCREMENT, `moredetails` JSON NOT NULL, PRIMARY KEY (`id`)) ENGINE = InnoDB DEFAULT CHARACTER SET = utf8 COLLATE = utf8_bin; " +
                                 $" UPDATE `update` SET `version` = '5.1.0.8',`Date`='02-May-22'; ";

                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.1.0.8");
                        upvr = "5.1.0.8";
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Update 5.1.0.8 Error");
                    }
                }

                //5.1.0.8
                if (upvr == "5.1.0.8")
                {
                    await addcol("accounts", "status", $"ALTER TABLE `accounts` CHANGE COLUMN `status` `status` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL DEFAULT 'Active';", "VARCHAR(45)", "", "5.1.0.9", "06-May-22");
                    await addcol("customer", "status", $"ALTER TABLE `customer` CHANGE COLUMN `status` `status` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL DEFAULT 'Active';", "VARCHAR(45)", "", "5.1.0.9", "06-May-22");
                    await addcol("supplier", "status", $"ALTER TABLE `supplier` CHANGE COLUMN `status` `status` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL DEFAULT 'Active';", "VARCHAR(45)", "", "5.1.0.9", "06-May-22");
                    await addcol("staff_register", "status", $"ALTER TABLE `staff_register` CHANGE COLUMN `status` `status` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL DEFAULT 'Active';", "VARCHAR(45)", "", "5.1.0.9", "06-May-22");
                }

                //5.1.0.9
                if (upvr == "5.1.0.9")
                {
                    await addcol("", "", $"ALTER TABLE `expence` CHANGE COLUMN `PayeeRef` `PayeeRef` VARCHAR(250)  NOT NULL;", "", "", "5.1.0.10", "10-May-22");
                }

                //5.1.0.10
                if (upvr == "5.1.0.10")
                {
                    MessageBox2.GetService().ShowI("Update 5.1.0.11");


                    string sql = $"DROP TABLE IF EXISTS `staff_workflow`;\r\n" +
                                 $"                        CREATE TABLE IF NOT EXISTS `staff_workflow` (\r\n" +
                                 $"                          `id` int NOT NULL AUTO_INCREMENT,\r\n" +
                                 $"                          `moredetails` json NOT NULL,\r\n" +
                                 $"                          PRIMARY KEY (`id`)\r\n" +
                                 $"                        ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci;" +
                                 $" UPDATE `update` SET `version` = '5.1.0.11',`Date`='17-May-22'; ";

                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        MessageBox2.GetService().ShowS("Updated 5.1.0.11");
                        upvr = "5.1.0.11";
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Update 5.1.0.11 Error");
                    }
                }

                //5.1.0.11
                if (upvr == "5.1.0.11")
                {
                    // Each of the three stocktransfer columns is appended only when it is missing.
                    // When all three exist, sql1 is empty and addcol only records the version.
                    string sql1 = "";

                    if (await CheckMysqlCol("", "stocktransfer", "settlement") == false)
                    {
                        sql1 = sql1 + $"ALTER TABLE `stocktransfer` ADD COLUMN `settlement` VARCHAR(45) NOT NULL;";
                    }

                    if (await CheckMysqlCol("", "stocktransfer", "BPrice") == false)
                    {
                        sql1 = sql1 + $"ALTER TABLE `stocktransfer` ADD COLUMN `BPrice` VARCHAR(45) NOT NULL;";
                    }

                    if (await CheckMysqlCol("", "stocktransfer", "TotalBPrice") == false)
                    {
                        sql1 = sql1 + $"ALTER TABLE `stocktransfer` ADD COLUMN `TotalBPrice` VARCHAR(45) NOT NULL;";
                    }

                    await addcol("", "", sql1, "", "", "5.1.0.12", "30-May-22");
                }

                //5.1.0.12
                if (upvr == "5.1.0.12")
                {
                    string sql2 = "select * from items;";
                    UpdateVertion("5.2.0.0", sql2, "01-Jun-22");
                }


                //5.2.0.0
                if (upvr == "5.2.0.0")
                {
                    // Renames `ref` to `reff` without first checking for it, so the batch, and
                    // with it the version write, succeeds only while `ref` still exists.
                    string sql1 = $"ALTER TABLE `stocktransfer` CHANGE `ref` `reff` VARCHAR(145) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL;";

                    UpdateVertion("5.2.0.1", sql1, "04-Jun-22");
                }


                //5.2.0.1
                if (upvr == "5.2.0.1")
                {

                    // Probes `items` for `SellingPriceWtax` and adds it as DOUBLE when it is
                    // absent. The stocktransfer widening is passed as beforesql, so addcol runs it
                    // together with the version write.
                    await addcol("items", "SellingPriceWtax", $"ALTER TABLE `stocktransfer` CHANGE COLUMN `locref` `locref` VARCHAR(65) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ," +
                                                                  $"CHANGE COLUMN `fromd` `fromd` VARCHAR(65) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ;",
                                                                  "DOUBLE", "", "5.2.0.2", "26-Feb-22");
                }


                //5.2.0.2//
                if (upvr == "5.2.0.2" || upvr == "5.2.0.3" || upvr == "5.2.0.4" || upvr == "5.2.0.5" || upvr == "5.2.0.6" || upvr == "5.2.0.7")
                {
                    string sql1 = await CheckMysqlCol("", "stocktransfer", "ref") ? $"ALTER TABLE `stocktransfer` CHANGE `ref` `reff` VARCHAR(145) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL;" : "";

                    UpdateVertion("5.2.0.8", sql1, "02-July-22");
                }

                //5.2.0.8//
                if (upvr == "5.2.0.8")
                {
                    // INSERT IGNORE skips the row when an account with id -5 already exists, so a
                    // rerun only rewrites the version.
                    await addcol("", "",
                        $"INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`taxble`,`TaxRegNo`,`OpDate`) VALUES('-5', 'Local Purchase', 'Local Purchase', '6', '', '', '', '46', 'False', '', '0001-01-01');", "", "", "5.2.0.9", "11-07-2022");
                }


                //5.2.0.9//
                if (upvr == "5.2.0.9")
                {
                    await addcol("", "", $"ALTER TABLE `powers` ADD COLUMN `moredetails` JSON NOT NULL AFTER `status`;",
                                        "", "", "5.2.0.10", "13-07-2022");
                }

                //5.2.0.10//
                if (upvr == "5.2.0.10")
                {
                    // The sycdown CREATE has no IF NOT EXISTS, and the batch also adds
                    // `moredetails` to two more tables. addcol advances the version only if the
                    // whole batch reports success.
                    string sql = $" CREATE TABLE `sycdown` ( `id` int NOT NULL AUTO_INCREMENT, `query` longtext CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL, `system_id` varchar(150) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL, `time` datetime NOT NULL, `user` varchar(45) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL, `status` varchar(45) COLLATE utf8_unicode_ci NOT NULL, `ltime` datetime NOT NULL, PRIMARY KEY (`id`)) ENGINE=InnoDB AUTO_INCREMENT=11 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci; " +
                                 $" DROP TABLE IF EXISTS `syc1`; " +
                                 $" ALTER TABLE `stocktransfer` ADD COLUMN `moredetails` JSON NOT NULL; " +
                                 $" ALTER TABLE `category` ADD COLUMN `moredetails` JSON NOT NULL; "
                                 ;



                    await addcol("", "", sql, "", "", "5.2.0.11", "29-07-2022");
                }
                //5.2.0.11//
                if (upvr == "5.2.0.11")
                {
                   string sql1= $"ALTER TABLE `items` CHANGE COLUMN `plu` `plu` VARCHAR(15) NOT NULL ; ";                  
                    await addcol("", "", sql1, "", "", "5.2.0.12", "01-08-2022");
                }
                //5.2.0.12//
                if (upvr == "5.2.0.12")
                {
                    // The three ADD COLUMN statements go out as one batch. A table that already
                    // has `moredetails` makes the batch fail and leaves the version at 5.2.0.12.
                    string sql1 = $" ALTER TABLE `accounts` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    sql1 = sql1 + $" ALTER TABLE `supplier` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    sql1 = sql1 + $" ALTER TABLE `customer` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    await addcol("", "", sql1, "", "", "5.2.0.13", "03-08-2022");
                }


                //5.2.0.13//
                if (upvr == "5.2.0.13")
                {
                    // Adds `moredetails` to `journal` only if SHOW COLUMNS finds none; otherwise
                    // this step records the version only.
                    await addcol("journal", "moredetails", "", "JSON", "", "5.2.0.14", "05-08-2022");
                }

                //5.2.0.14//
                if (upvr == "5.2.0.14")
                {
                    await addcol("preproduction", "moredetails", "", "JSON", "", "5.2.0.15", "08-08-2022");
                    AddMoreToPrevProduction();
                }


                //5.2.0.17
                if (upvr == "5.2.0.17")
                {
                    // Adding an AUTO_INCREMENT column makes MySQL number the existing category
                    // rows as the column is added, and the UNIQUE key keeps those numbers
                    // distinct.
                    string sql1 = $" ALTER TABLE `category` ADD COLUMN `id` INT AUTO_INCREMENT UNIQUE FIRST; ";
                    await addcol("", "", sql1, "", "", "5.2.0.18", "14-09-2022");
                }

                //5.2.0.18
                if (upvr == "5.2.0.18")
                {
                    string sql1 = $" ALTER TABLE `userlog` ADD COLUMN `moredetails` JSON NOT NULL AFTER `userlog`;";
                    await addcol("", "", sql1, "", "", "5.2.0.19", "17-09-2022");
                }

                //5.2.0.21
                if (upvr == "5.2.0.21")
                {
                    // Widens InvoiceNo to VARCHAR(45) in the four bill tables in one batch, so the
                    // new version is written only when all four changes went through.
                    string sql = $" ALTER TABLE `sales_items` CHANGE COLUMN `InvoiceNo` `InvoiceNo` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";
                    sql += $" ALTER TABLE `sales_items_temp` CHANGE COLUMN `InvoiceNo` `InvoiceNo` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";
                    sql += $" ALTER TABLE `orders` CHANGE COLUMN `InvoiceNo` `InvoiceNo` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";
                    sql += $" ALTER TABLE `estimate` CHANGE COLUMN `InvoiceNo` `InvoiceNo` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";

                    await addcol("", "", sql, "", "", "5.2.0.22", "28-10-2022");
                }

                //5.2.0.22
                if (upvr == "5.2.0.22")
                {
                    string sql = $"ALTER TABLE `agent` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    await addcol("", "", sql, "", "", "5.2.0.23", "29-11-2022");
                }


                //5.2.0.23
                if (upvr == "5.2.0.23")
                {
                    // Both journal columns change in one ALTER, so they end with the same text
                    // type or neither changes.
                    string sql = $"ALTER TABLE `journal` CHANGE COLUMN `ac` `ac` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL , CHANGE COLUMN `ParticulerId` `ParticulerId` VARCHAR(45) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; ";

                    await addcol("", "", sql, "", "", "5.2.0.24", "12-12-2022");
                }


                //5.2.0.24
                if (upvr == "5.2.0.24")
                {
                    string sql = $"ALTER TABLE `inventory` ADD COLUMN `moredetails` JSON NOT NULL; ";

                    await addcol("", "", sql, "", "", "5.2.0.25", "16-12-2022");
                }

                //5.2.0.25
                if (upvr == "5.2.0.25")
                {
                    // Turns account ids into text. The negative ids inserted by earlier steps
                    // remain as '-3', '-4' and so on.
                    string sql = $"ALTER TABLE `accounts` CHANGE COLUMN `id` `id` VARCHAR(45) NOT NULL; ";

                    await addcol("", "", sql, "", "", "5.2.0.26", "27-12-2022");
                }

                //5.2.0.26
                if (upvr == "5.2.0.26")
                {
                    string sql = $"ALTER TABLE `staff_attendance` ADD COLUMN `moredetails` JSON NOT NULL; ";

                    await addcol("", "", sql, "", "", "5.2.0.27", "05-01-2023");
                }


                //5.2.0.27
                if (upvr == "5.2.0.27")
                {
                    string sql = $"ALTER TABLE `opening` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    sql += $"ALTER TABLE `daily_closing` ADD COLUMN `mode` VARCHAR(45) NOT NULL; ";

                    await addcol("", "", sql, "", "", "5.2.0.28", "01-04-2023");
                }

                //5.2.0.28
                if (upvr == "5.2.0.28")
                {
                    // Both new tables keep their data in a JSON moredetails column, keyed by an
                    // auto-numbered id and a mode value. Neither has IF NOT EXISTS, so an existing
                    // table fails the batch.
                    string sql = "CREATE TABLE `itemvariant` (  `id` INT NOT NULL AUTO_INCREMENT,  `mode` VARCHAR(45) NOT NULL,  `refno` VARCHAR(45) NOT NULL,  `moredetails` JSON NOT NULL,  PRIMARY KEY (`id`)); ";
                    sql += "CREATE TABLE `stocktransferv2` (  `id` INT NOT NULL AUTO_INCREMENT,  `mode` VARCHAR(45) NOT NULL,  `moredetails` JSON NOT NULL,   PRIMARY KEY (`id`)); ";

                    await addcol("", "", sql, "", "", "5.2.0.29", "12-05-2023");
                }

                //5.2.0.29
                if (upvr == "5.2.0.29")
                {
                    // Purchase Order with JSON
                    string sql1 = "ALTER TABLE `lpo` ADD COLUMN `moredetails` JSON NULL;";

                    await addcol("", "", sql1, "", "", "5.2.0.30", "19-08-2023");
                }


                //5.2.0.30
                if (upvr == "5.2.0.30")
                {
                    string sql1 = "CREATE TABLE `purchaserequesition` ( `slno` INT NOT NULL AUTO_INCREMENT, `Date` DATE NOT NULL, `PurchaseReqNo` VARCHAR(250) NOT NULL, `uid` VARCHAR(100) NOT NULL, `Itemname` VARCHAR(500) NOT NULL, `Qty` DOUBLE NOT NULL, `moredetails` JSON NULL, PRIMARY KEY (`slno`));";

                    await addcol("", "", sql1, "", "", "5.2.0.31", "17-11-2023");
                }

                //5.2.0.31
                if (upvr == "5.2.0.31")
                {
                    string sql1 = "ALTER TABLE `customergroup` ADD COLUMN `orderID` INT NOT NULL , ADD COLUMN `moredetails` JSON NOT NULL ;";

                    await addcol("", "", sql1, "", "", "5.2.0.32", "01-12-2023");
                }


                //5.2.0.32
                if (upvr == "5.2.0.32")
                {
                    string sql1 = "ALTER TABLE `location` ADD COLUMN `moredetails` JSON NOT NULL AFTER `xxx`;";

                    await addcol("", "", sql1, "", "", "5.2.0.33", "27-12-2023");
                }

                //5.2.0.33
                if (upvr == "5.2.0.33")
                {
                    string sql1 = "ALTER TABLE maincat ADD COLUMN moredetails JSON NOT NULL AFTER main;";

                    await addcol("", "", sql1, "", "", "5.2.0.34", "02-05-2024");
                }

                //5.2.0.34
                if (upvr == "5.2.0.34")
                {
                    string sql1 = "ALTER TABLE `agentac` ADD COLUMN `Date` DATE NOT NULL AFTER `TotalAmount`, ADD COLUMN `moredetails` JSON NOT NULL AFTER `Date`; ";

                    await addcol("", "", sql1, "", "", "5.2.0.35", "15-05-2024");
                }

                //5.2.0.35
                if (upvr == "5.2.0.35")
                {
                    string sql1 = "ALTER TABLE `agentac` CHANGE COLUMN `id` `id` INT NOT NULL AUTO_INCREMENT; ";

                    await addcol("", "", sql1, "", "", "5.2.0.36", "16-05-2024");
                }

                //5.2.0.36
                if (upvr == "5.2.0.36")
                {
                    string sql1 = "ALTER TABLE `lpo` ADD COLUMN `SupplierId` VARCHAR(45) NOT NULL, ADD COLUMN `mrp` DOUBLE NOT NULL, ADD COLUMN `itemDiscount` DOUBLE NOT NULL, \r\nADD COLUMN `free` DOUBLE NOT NULL, ADD COLUMN `Notes` VARCHAR(50) NOT NULL; ";

                    await addcol("", "", sql1, "", "", "5.2.0.37", "28-05-2024");
                }


                //5.2.0.37
                if (upvr == "5.2.0.37")
                {
                    // Drops `goodsreceipt` along with every row and recreates it with a flat set
                    // of columns and no primary key. Later steps add InvNo to it and change its
                    // Date to DATETIME.
                    string sql1 = "DROP TABLE `goodsreceipt`; CREATE TABLE goodsreceipt  (account VARCHAR(255) NOT NULL, Additional DOUBLE NOT NULL, Alias VARCHAR(255) NOT NULL, BillNo VARCHAR(255) NOT NULL, Cess DOUBLE NOT NULL, Date DATE NOT NULL, \r\nDDate DATE NOT NULL, Discount DOUBLE NOT NULL, exp DATE NOT NULL, intersate VARCHAR(255) NOT NULL, InvId INT NOT NULL, ItemBuyingPrice DOUBLE NOT NULL, ItemBuyingPricectn DOUBLE NOT NULL, Itemname VARCHAR(500) NOT NULL, \r\nItemSellingPrice DOUBLE NOT NULL, ItemSellingPricectn DOUBLE NOT NULL, mfg DATE NOT NULL, Qty DOUBLE NOT NULL, SDate DATE NOT NULL, slno INT NOT NULL, Supplier VARCHAR(255) NOT NULL, Tax DOUBLE NOT NULL, TotalPrice DOUBLE NOT NULL, \r\nTx VARCHAR(255) NOT NULL, uid VARCHAR(255) NOT NULL, moredetails JSON NOT NULL, SupplierId VARCHAR(255) NOT NULL, mrp DOUBLE NOT NULL, itemDiscount DOUBLE NOT NULL, free DOUBLE NOT NULL, Notes VARCHAR(400) NOT NULL); ";

                    await addcol("", "", sql1, "", "", "5.2.0.38", "06-09-2024");
                }

                //5.2.0.38
                if (upvr == "5.2.0.38")
                {
                    //3.CentralUpdate Table
                    string sql = "CREATE TABLE centralsyncactivity (id INT NOT NULL AUTO_INCREMENT, sync_id INT NOT NULL , sincamob_id VARCHAR(20) NOT NULL, sincamob_name VARCHAR(100) NOT NULL, sincamob_branch_id VARCHAR(50) NOT NULL, central_sync_id VARCHAR(20) NOT NULL, \r\ncentral_table VARCHAR(30) NOT NULL, sync_mode VARCHAR(50) NOT NULL, sync_data JSON NOT NULL, sync_time DATETIME NOT NULL, user VARCHAR(20) NOT NULL, status VARCHAR(20) NOT NULL, status_change DATETIME NOT NULL, PRIMARY KEY (id) ); ";

                    await addcol("", "", sql, "", "", "5.2.0.39", "24-10-2024");
                }

                //5.2.0.39
                if (upvr == "5.2.0.39")
                {
                    string sql = "ALTER TABLE `stocktransfer` ADD UNIQUE INDEX `id_UNIQUE` (`id` ASC) VISIBLE, DROP INDEX `index2` ; ";

                    await addcol("", "", sql, "", "", "5.2.0.40", "28-10-2024");
                }

                //5.2.0.40
                if (upvr == "5.2.0.40")
                {
                    // Adds `loc_id` to stocktransfer and reshapes `location`. The two short-named
                    // columns go, and `status` is placed after moredetails, which an earlier step
                    // added.
                    string sql = "ALTER TABLE `stocktransfer` ADD COLUMN `loc_id` VARCHAR(45) NOT NULL AFTER `quantity`; \r\nALTER TABLE `location` DROP COLUMN `xxx`, DROP COLUMN `xx`,ADD COLUMN `status` VARCHAR(45) NOT NULL AFTER `moredetails`;";

                    await addcol("", "", sql, "", "", "5.2.0.41", "01-11-2024");
                }

                //5.2.0.41
                if (upvr == "5.2.0.41")
                {
                    string sql = "ALTER TABLE `invoiceno` ADD COLUMN `intrabranch` INT NOT NULL AFTER `invoicenoOrder`;";
                    // addcol returns false when the batch fails, for instance because the column
                    // is already there. The fallback counts the column in INFORMATION_SCHEMA and
                    // prepares either the ALTER or a harmless SELECT, so the version can still
                    // advance.
                    if (await addcol("", "", sql, "", "", "5.2.0.42", "09-11-2024") == false)
                    {
                        sql = "SET @col := (SELECT COUNT(*)  FROM INFORMATION_SCHEMA.COLUMNS  WHERE TABLE_SCHEMA = DATABASE()  AND TABLE_NAME = 'invoiceno'  AND COLUMN_NAME = 'intrabranch'); SET @stmt := IF(@col = 0,  'ALTER TABLE `invoiceno` ADD COLUMN `intrabranch` INT NOT NULL AFTER `invoicenoOrder`',  'SELECT \"Column already exists\"'); PREPARE stmt FROM @stmt; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
                        await addcol("", "", sql, "", "", "5.2.0.42", "09-11-2024");
                    }
                }

                //5.2.0.42
                if (upvr == "5.2.0.42")
                {
                    string sql = "ALTER TABLE `invoiceno` ADD COLUMN `interbranch` INT NOT NULL AFTER `invoicenoOrder`; \r\nALTER TABLE  `sales_items` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; \r\nALTER TABLE  `sales_items_temp` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; \r\nALTER TABLE  `estimate` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ; \r\nALTER TABLE  `orders` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET 'utf8' COLLATE 'utf8_unicode_ci' NOT NULL ;";
                    // If the plain batch fails, the guarded form redoes each change only where it
                    // is needed. The collation test counts a column only when its character set is
                    // not utf8 and its collation is not utf8_unicode_ci, so a column with the
                    // right set but another collation is left as it is.
                    if (await addcol("", "", sql, "", "", "5.2.0.43", "13-11-2024") == false)
                    {
                        string colCheck = "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS  WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND COLUMN_NAME = 'interbranch');" +
                                          "SET @stmt := IF(@col = 0, 'ALTER TABLE `invoiceno` ADD COLUMN `interbranch` INT NOT NULL AFTER `invoicenoOrder`', 'SELECT \"Column interbranch already exists in invoiceno\"'); PREPARE stmt FROM @stmt; EXECUTE stmt; DEALLOCATE PREPARE stmt;" +

                                          "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items' AND COLUMN_NAME = 'invoicetype' AND CHARACTER_SET_NAME != 'utf8' AND COLLATION_NAME != 'utf8_unicode_ci'); " +
                                          "SET @stmt := IF(@col > 0, 'ALTER TABLE `sales_items` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL', 'SELECT \"Column invoicetype already has correct collation in sales_items\"'); " +
                                          "PREPARE stmt FROM @stmt;EXECUTE stmt;DEALLOCATE PREPARE stmt; " +

                                          "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items_temp' AND COLUMN_NAME = 'invoicetype' AND CHARACTER_SET_NAME != 'utf8' AND COLLATION_NAME != 'utf8_unicode_ci'); " +
                                          "SET @stmt := IF(@col > 0, 'ALTER TABLE `sales_items_temp` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL', 'SELECT \"Column invoicetype already has correct collation in sales_items_temp\"'); " +
                                          "PREPARE stmt FROM @stmt;EXECUTE stmt;DEALLOCATE PREPARE stmt; " +

                                          "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'estimate' AND COLUMN_NAME = 'invoicetype' AND CHARACTER_SET_NAME != 'utf8' AND COLLATION_NAME != 'utf8_unicode_ci'); " +
                                          "SET @stmt := IF(@col > 0, 'ALTER TABLE `estimate` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL', 'SELECT \"Column invoicetype already has correct collation in estimate\"'); " +
                                          "PREPARE stmt FROM @stmt;EXECUTE stmt;DEALLOCATE PREPARE stmt;" +

                                          "SET @col := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'orders' AND COLUMN_NAME = 'invoicetype' AND CHARACTER_SET_NAME != 'utf8' AND COLLATION_NAME != 'utf8_unicode_ci');" +
                                          "SET @stmt := IF(@col > 0, 'ALTER TABLE `orders` CHANGE COLUMN `invoicetype` `invoicetype` VARCHAR(15) CHARACTER SET utf8 COLLATE utf8_unicode_ci NOT NULL', 'SELECT \"Column invoicetype already has correct collation in orders\"'); " +
                                          "PREPARE stmt FROM @stmt;EXECUTE stmt;DEALLOCATE PREPARE stmt;";
                        await addcol("", "", colCheck, "", "", "5.2.0.43", "13-11-2024");
                    }
                }

                //5.2.0.43
                if (upvr == "5.2.0.43")
                {
                    // `stock_actual` and `stock_forecast` are stored generated columns. With
                    // stock_in 10, stock_out 3, stock_in_hold 5 and stock_out_hold 2, stock_actual
                    // is 7 and stock_forecast is 7 + 5 − 2 = 10. Rows are keyed by item, location,
                    // variant and batch together.
                    string sql = @"CREATE TABLE `stock_available` (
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

                    await addcol("", "", sql, "", "", "5.2.0.44", "18-03-2025");
                }

                //5.2.0.44
                if (upvr == "5.2.0.44")
                {
                    // Drops nine tables if they are present, along with all their data. IF EXISTS
                    // lets the batch pass on a database that never had some of them.
                    string sql = @"DROP TABLE IF EXISTS `sincamenus`; DROP TABLE IF EXISTS `active`; DROP TABLE IF EXISTS `addkit_items`; DROP TABLE IF EXISTS `buyget`; DROP TABLE IF EXISTS `damageadd`; DROP TABLE IF EXISTS `giftcard`; DROP TABLE IF EXISTS `kitadd`; DROP TABLE IF EXISTS `remortebarcode`; DROP TABLE IF EXISTS `updatetable`;  ";


                    await addcol("", "", sql, "", "", "5.2.0.45", "19-03-2025");
                }

                //5.2.0.45
                if (upvr == "5.2.0.45")
                {
                    string sql = @"ALTER TABLE inventory 
ADD COLUMN Mode VARCHAR(45) NOT NULL AFTER moredetails; ";


                    await addcol("", "", sql, "", "", "5.2.0.46", "20-03-2025");
                }

                //5.2.0.46
                if (upvr == "5.2.0.46")
                {
                    // Maps the free-text Ref values to fixed Mode names. The statements run in
                    // order, so a row matched by more than one keeps the last match. Damage is
                    // matched on Supplier and BillNo rather than Ref, so it overrides any earlier
                    // match on the same row.
                    string sql = @"
UPDATE inventory SET `Mode` = 'OpeningStock' WHERE `Ref` IN ('OpeningStock', 'Opening Stock', 'OpenStock', 'Open Stock'); 
UPDATE inventory SET `Mode` = 'Purchase' WHERE `Ref` IN ('v2', ''); 
UPDATE inventory SET `Mode` = 'Return' WHERE `Ref` IN ('Return', 'return');
UPDATE inventory SET `Mode` = 'StockAdjustment' WHERE `Ref` IN ('Stock Adjustment', 'stock adjustment','StockAdjustment');
UPDATE inventory SET `Mode` = 'Damage' WHERE `Supplier` = 'Damage' AND `BillNo` = 'Damage'; ";

                    await addcol("", "", sql, "", "", "5.2.0.47", "26-03-2025");
                }

                //5.2.0.47
                if (upvr == "5.2.0.47")
                {
                    // Fills stock_available before the version moves, so the later steps see the
                    // table populated. The call to addcol with empty arguments only writes the
                    // version.
                    await PelbeVanItemHelper.InitializeStockAvailable();
                    await addcol("", "", "", "", "", "5.2.0.48", "27-05-2025");
                }

                //5.2.0.48
                if (upvr == "5.2.0.48")
                {
                    string sql = "ALTER TABLE `invoiceno` ADD COLUMN `purchase` INT NOT NULL DEFAULT 10000 AFTER `intrabranch`, " +
                                 "ADD COLUMN `debitnote` INT NOT NULL DEFAULT 100000 AFTER `purchase`, " +
                                 "ADD COLUMN `stockadjust` INT NOT NULL DEFAULT 100000 AFTER `debitnote`, " +
                                 "ADD COLUMN `damage` INT NOT NULL DEFAULT 100000 AFTER `stockadjust`, " +
                                 "ADD COLUMN `lpo` INT NOT NULL DEFAULT 100000 AFTER `damage`," +
                                 "ADD COLUMN `goodsreceipt` INT NOT NULL DEFAULT 100000 AFTER `lpo`; " +
                                 "ALTER TABLE `inventory` ADD COLUMN `InvNo` VARCHAR(45) NOT NULL AFTER `BillNo`;" +
                                 "ALTER TABLE `goodsreceipt` ADD COLUMN `InvNo` VARCHAR(45) NOT NULL AFTER `BillNo`;" +
                                 "ALTER TABLE `lpo` ADD COLUMN `InvNo` VARCHAR(45) NOT NULL AFTER `BillNo`;";


                    await addcol("", "", sql, "", "", "5.2.0.49", "10-06-2025");
                }


                //5.2.0.49
                if (upvr == "5.2.0.49")
                {
                    // Copies each row's InvId into the new InvNo column in all three tables, so
                    // document numbers are kept as text from here on.
                    string sql = "UPDATE `inventory` SET `InvNo` = `InvId`; UPDATE `goodsreceipt` SET `InvNo` = `InvId`; UPDATE `lpo` SET `InvNo` = `InvId`; ";


                    await addcol("", "", sql, "", "", "5.2.0.50", "10-06-2025");
                }


                //5.2.0.50
                if (upvr == "5.2.0.50")
                {
                    // The `min_build` column is added in this same batch, before the version write
                    // that sets it to 1. From this step on, every addcol call passes a build
                    // number.
                    string sql = "ALTER TABLE `items` ADD COLUMN `last_updated` VARCHAR(11) NOT NULL DEFAULT '1577836800' AFTER `verify`;" +
                                 "ALTER TABLE `update` ADD COLUMN `min_build` INT NOT NULL AFTER `version`; ";


                    await addcol("", "", sql, "", "", "5.2.0.51", "26-06-2025", 1);
                }

                //5.2.0.51
                if (upvr == "5.2.0.51")
                {
                    string sql = "INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`taxble`,`TaxRegNo`,`OpDate`) VALUES('-8', 'Discount Allowed', 'Discount Allowed', '14', '', '', '', '143', 'False', '', '0001-01-01'),('-9', 'Discount Received', 'Discount Received', '12', '', '', '', '110', 'False', '', '0001-01-01');";

                    await addcol("", "", sql, "", "", "5.2.0.52", "10-07-2025", 2);
                }


                //5.2.0.52
                if (upvr == "5.2.0.52")
                {
                    // Changes Date to DATETIME in the three stock document tables in one batch, so
                    // the version moves only if all three changes succeed.
                    string sql = "ALTER TABLE `inventory` CHANGE COLUMN `Date` `Date` DATETIME NOT NULL ;" +
                                 "ALTER TABLE `lpo` CHANGE COLUMN `Date` `Date` DATETIME NOT NULL ;" +
                                 "ALTER TABLE `goodsreceipt` CHANGE COLUMN `Date` `Date` DATETIME NOT NULL ;";

                    await addcol("", "", sql, "", "", "5.2.0.53", "06-08-2025", 3);
                }

                //5.2.0.53
                if (upvr == "5.2.0.53")
                {
                    string sql = "ALTER TABLE `invoiceno` ADD COLUMN `production` INT NOT NULL DEFAULT 1000 AFTER `goodsreceipt`; ";

                    await addcol("", "", sql, "", "", "5.2.0.54", "13-11-2025", 4);
                }

                //5.2.0.54
                if (upvr == "5.2.0.54")
                {
                    string sql = "ALTER TABLE `preproduction` CHANGE COLUMN `date` `date` DATETIME NOT NULL ; ALTER TABLE `preproduction` ADD COLUMN `production_id` VARCHAR(20) NOT NULL AFTER `date`; ALTER TABLE `preproduction` ADD COLUMN `status` VARCHAR(20) NOT NULL AFTER `moredetails`; ";

                    await addcol("", "", sql, "", "", "5.2.0.55", "28-11-2025", 5);

                    // Runs after the nested pass has returned. It copies the ProductionId stored
                    // in moredetails into the new production_id column and numbers any rows still
                    // left empty.
                    MoveProductionIdToNewColumn();
                }


                //5.2.0.55
                if (upvr == "5.2.0.55")
                {
                    string sql = "ALTER TABLE `login` ADD COLUMN `sincamob_id` INT NULL AFTER `phoneNo`, " +
                                 "ADD COLUMN `log_v` VARCHAR(45) NOT NULL DEFAULT 'v1' AFTER `sincamob_id`, " +
                                 "ADD COLUMN `moredetails` JSON NOT NULL AFTER `log_v`; ";

                    await addcol("", "", sql, "", "", "5.2.0.56", "19-01-2026", 6);

                    // The new `log_v` column defaults to 'v1', which marks every existing login
                    // for EncryptLoginPasswords. That method runs after the nested pass has
                    // returned.
                    EncryptLoginPasswords();
                }

                //5.2.0.56
                if (upvr == "5.2.0.56")
                {
                    string sql = $"ALTER TABLE `estimate` CHANGE COLUMN `Disc` `Disc` VARCHAR(50) NOT NULL; ";
                    await addcol("", "", sql, "", "", "5.2.0.57", "07-02-2026", 7);
                }

                //5.2.0.57
                if (upvr == "5.2.0.57")
                {
                    string sql = @"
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
                    await addcol("", "", sql, "", "", "5.2.0.58", "22-03-2026", 8);
                }

                //5.2.0.58
                if (upvr == "5.2.0.58")
                {
                    string sql = @"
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
                    // Each row holds a wage setting with a validity range: effective_from is
                    // required and effective_to may be NULL.
                    await addcol("", "", sql, "", "", "5.2.0.59", "22-03-2026", 9);
                }

                //5.2.0.59
                if (upvr == "5.2.0.59")
                {
                    // Each attendance column is added only when it is missing. Rerunning this
                    // step, or reaching it with some columns already present, adds only the rest.
                    string sql1 = "";
                    if (await CheckMysqlCol("", "staff_attendance", "staff_id") == false)
                    {
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `staff_id` INT NOT NULL DEFAULT 0; ";
                    }
                    if (await CheckMysqlCol("", "staff_attendance", "att_date") == false)
                    {
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `att_date` DATE; ";
                    }
                    if (await CheckMysqlCol("", "staff_attendance", "shift_id") == false)
                    {
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `shift_id` INT NOT NULL DEFAULT 0; ";
                    }
                    if (await CheckMysqlCol("", "staff_attendance", "overtime_minutes") == false)
                    {
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `overtime_minutes` INT NOT NULL DEFAULT 0; ";
                    }
                    if (await CheckMysqlCol("", "staff_attendance", "late_minutes") == false)
                    {
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `late_minutes` INT NOT NULL DEFAULT 0; ";
                    }
                    if (await CheckMysqlCol("", "staff_attendance", "att_source") == false)
                    {
                        sql1 += "ALTER TABLE `staff_attendance` ADD COLUMN `att_source` VARCHAR(30) NOT NULL DEFAULT 'Manual'; ";
                    }
                    await addcol("", "", sql1, "", "", "5.2.0.60", "22-03-2026", 10);
                }

                //5.2.0.60
                if (upvr == "5.2.0.60")
                {
                    // `current_balance` is debit_total − credit_total, and `forecasted_balance`
                    // adds forecast_debit and subtracts forecast_credit. With debit 500, credit
                    // 200, forecast debit 50 and forecast credit 30, they come to 300 and 320.
                    // There is one row per account, cost centre and location.
                    string sql = @"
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
                    await addcol("", "", sql, "", "", "5.2.0.61", "29-03-2026", 11);

                    try
                    {
                        await PelbeVanAccountBalanceHelper.ResetTotalAccountBalanceFromTrialBalanceAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox2.GetService().ShowE("account_balance initial fill failed: " + ex.Message);
                    }
                }


                //5.2.0.61
                if (upvr == "5.2.0.61")
                {
                    // Each index is added through the same guard. The name is counted in
                    // INFORMATION_SCHEMA.STATISTICS, IF picks either the ALTER or SELECT 1, and
                    // the choice is then prepared and run. A rerun finds the index and does
                    // nothing.
                    string sql = @"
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
                    await addcol("", "", sql, "", "", "5.2.0.62", "10-04-2026", 12);
                }

                //5.2.0.62
                if (upvr == "5.2.0.62")
                {
                    // Example of the rebuild guard: with 20 rows in pelbevan_pref, the
                    // copy-and-rename runs only if AUTO_INCREMENT exceeds 20 * 100 + 1000 = 3000.
                    // The final ALTER runs either way and sets AUTO_INCREMENT to MAX(id) + 1, or
                    // to 1 on an empty table.
                    string sql = @"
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
                    // The dedupe keeps the row with the highest id for each singleton mode,
                    // because a row is deleted whenever another row with the same mode and a
                    // larger id exists. Index drops and adds use the count-and-prepare guard, so
                    // they can repeat without error.
                    await addcol("", "", sql, "", "", "5.2.0.63", "10-04-2026", 13);
                }
                //5.2.0.63
                if (upvr == "5.2.0.63")
                {
                    // Drop the legacy sales_items triggers and the v1 `stock` table.
                    string sql = "DROP TRIGGER IF EXISTS `sales_items_AFTER_INSERT`; DROP TRIGGER IF EXISTS `sales_items_AFTER_DELETE`; DROP TABLE IF EXISTS `stock`;";

                    // IF EXISTS lets the batch pass whether or not the triggers and the table are
                    // still present.
                    await addcol("", "", sql, "", "", "5.2.0.64", "18-04-2026", 14);
                }

                //5.2.0.64
                if (upvr == "5.2.0.64")
                {
                    // CRM tables
                    string sql =
                        "CREATE TABLE IF NOT EXISTS `activities` (" +
                        "  `id` int NOT NULL AUTO_INCREMENT," +
                        "  `moredetails` json NOT NULL," +
                        "  PRIMARY KEY (`id`)" +
                        ") ENGINE =InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci;" +
                        "CREATE TABLE IF NOT EXISTS `deals` (" +
                        "  `id` int NOT NULL AUTO_INCREMENT," +
                        "  `moredetails` json NOT NULL," +
                        "  PRIMARY KEY (`id`)" +
                        " ) ENGINE =InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci;" +
                        "CREATE TABLE IF NOT EXISTS `message_templates` (" +
                        "  `id` int NOT NULL AUTO_INCREMENT," +
                        "  `moredetails` json NOT NULL," +
                        "  PRIMARY KEY (`id`)" +
                        " ) ENGINE =InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci;" +
                        "CREATE TABLE IF NOT EXISTS `offers` (" +
                        "  `id` INT AUTO_INCREMENT PRIMARY KEY," +
                        "  `OfferName` VARCHAR(255) NOT NULL," +
                        "  `moredetails` JSON," +
                        "  `IsActive` BOOLEAN DEFAULT TRUE," +
                        "  `CreatedDate` DATETIME DEFAULT CURRENT_TIMESTAMP," +
                        "  `UpdatedDate` DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
                        "  INDEX `idx_OfferName` (`OfferName`)," +
                        "  INDEX `idx_IsActive` (`IsActive`)" +
                        " ) ENGINE =InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";

                    await addcol("", "", sql, "", "", "5.2.0.65", "25-04-2026", 15);
                }

                //5.2.0.65
                if (upvr == "5.2.0.65")
                {
                    // GalnoRio sync inbox
                    string sql =
                        "CREATE TABLE IF NOT EXISTS `galnorio_inbox` (" +
                        "  `id` BIGINT NOT NULL AUTO_INCREMENT," +
                        "  `event_id` VARCHAR(64) NOT NULL," +
                        "  `entity_type` VARCHAR(32) NOT NULL," +
                        "  `entity_id` VARCHAR(64) NOT NULL," +
                        "  `status` VARCHAR(16) NOT NULL DEFAULT 'NEW'," +
                        "  `received_at` DATETIME NOT NULL," +
                        "  `moredetails` JSON NOT NULL," +
                        "  PRIMARY KEY (`id`)," +
                        "  UNIQUE KEY `uq_galnorio_event` (`event_id`)," +
                        "  KEY `ix_galnorio_entity` (`entity_type`, `entity_id`)," +
                        "  KEY `ix_galnorio_status` (`status`)" +
                        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";

                    // The unique key on `event_id` allows at most one row per event. Entity and
                    // status lookups have their own indexes.
                    await addcol("", "", sql, "", "", "5.2.0.66", "04-05-2026", 16);
                }

                //5.2.0.66
                if (upvr == "5.2.0.66")
                {
                    // Batch reminder date, defaults to NULL on existing batch rows.
                    string sql = "ALTER TABLE `batches` ADD COLUMN `reminder_date` DATETIME NULL AFTER `exp`;";

                    // The new column is nullable, so existing batch rows simply hold NULL and need
                    // no back-fill.
                    await addcol("", "", sql, "", "", "5.2.0.67", "08-05-2026", 17);
                }

                //5.2.0.67
                if (upvr == "5.2.0.67")
                {
                    (string jobcard, string expense, string itemuid, string receipt, string payment, string contra, string journal)
                        = await GetInvoiceNoCounters();

                    // Add missing columns to invoiceno (idempotent)
                    StringBuilder sql = new StringBuilder();
                    // The counters were read above, before this batch adds the target columns and
                    // changes the types of the columns they come from. Each ADD is guarded, so a
                    // partly applied earlier run adds only what is still missing.
                    if (await CheckMysqlCol("", "invoiceno", "global_pref") == false)
                        sql.Append("ALTER TABLE `invoiceno` ADD COLUMN `global_pref` VARCHAR(45) NOT NULL DEFAULT '' FIRST; ");
                    if (await CheckMysqlCol("", "invoiceno", "exchange") == false)
                        sql.Append("ALTER TABLE `invoiceno` ADD COLUMN `exchange` INT NOT NULL DEFAULT 100000 AFTER `ReturnNo`; ");
                    if (await CheckMysqlCol("", "invoiceno", "expense") == false)
                        sql.Append("ALTER TABLE `invoiceno` ADD COLUMN `expense` INT NOT NULL DEFAULT 1000 AFTER `exchange`; ");
                    if (await CheckMysqlCol("", "invoiceno", "jobcard") == false)
                        sql.Append("ALTER TABLE `invoiceno` ADD COLUMN `jobcard` INT NOT NULL DEFAULT 100000 AFTER `production`; ");
                    if (await CheckMysqlCol("", "invoiceno", "itemuid") == false)
                        sql.Append("ALTER TABLE `invoiceno` ADD COLUMN `itemuid` INT NOT NULL DEFAULT 1000 AFTER `jobcard`; ");
                    if (await CheckMysqlCol("", "invoiceno", "receipt") == false)
                        sql.Append("ALTER TABLE `invoiceno` ADD COLUMN `receipt` INT NOT NULL DEFAULT 100000 AFTER `itemuid`; ");
                    if (await CheckMysqlCol("", "invoiceno", "payment") == false)
                        sql.Append("ALTER TABLE `invoiceno` ADD COLUMN `payment` INT NOT NULL DEFAULT 100000 AFTER `receipt`; ");
                    if (await CheckMysqlCol("", "invoiceno", "contra") == false)
                        sql.Append("ALTER TABLE `invoiceno` ADD COLUMN `contra` INT NOT NULL DEFAULT 100000 AFTER `payment`; ");
                    if (await CheckMysqlCol("", "invoiceno", "journal") == false)
                        sql.Append("ALTER TABLE `invoiceno` ADD COLUMN `journal` INT NOT NULL DEFAULT 100000 AFTER `contra`; ");
                    // Index changes are decided from INFORMATION_SCHEMA counts compared as text
                    // with "0". The old unique index and the primary key are dropped when present,
                    // and `uk_global_pref` is added when absent. The counter row is then
                    // identified by global_pref = '', which the new column's default gives to the
                    // existing row.
                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND INDEX_NAME = 'invoicenocol_UNIQUE'") != "0")
                        sql.Append("ALTER TABLE `invoiceno` DROP INDEX `invoicenocol_UNIQUE`; ");
                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND INDEX_NAME = 'uk_global_pref'") == "0")
                        sql.Append("ALTER TABLE `invoiceno` ADD UNIQUE KEY `uk_global_pref` (`global_pref`); ");
                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND INDEX_NAME = 'PRIMARY'") != "0")
                        sql.Append("ALTER TABLE `invoiceno` DROP PRIMARY KEY; ");

                    // Convert id and code columns to VARCHAR(45).
                    sql.Append("ALTER TABLE `items` MODIFY COLUMN `UID` VARCHAR(45) NOT NULL; ");
                    // The unconditional MODIFY statements have no guard. On a rerun they set the
                    // same type again.
                    sql.Append("ALTER TABLE `codeadv` MODIFY COLUMN `maincode` VARCHAR(45) NOT NULL; ");
                    if (await CheckMysqlCol("", "staff_jobtitle", "dept") == false)
                        sql.Append("ALTER TABLE `staff_jobtitle` ADD COLUMN `dept` VARCHAR(60) NOT NULL DEFAULT 'General' AFTER `id`; ");
                    sql.Append("ALTER TABLE `sales_items` MODIFY COLUMN `ItemID` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cosid` VARCHAR(45) NOT NULL, MODIFY COLUMN `Biller` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cashier` VARCHAR(45) NOT NULL, MODIFY COLUMN `AgentId` VARCHAR(45) NOT NULL, MODIFY COLUMN `agent` VARCHAR(45) NOT NULL; ");
                    sql.Append("ALTER TABLE `sales_items_temp` MODIFY COLUMN `ItemID` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cosid` VARCHAR(45) NOT NULL, MODIFY COLUMN `Biller` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cashier` VARCHAR(45) NOT NULL, MODIFY COLUMN `AgentId` VARCHAR(45) NOT NULL, MODIFY COLUMN `agent` VARCHAR(45) NOT NULL; ");
                    sql.Append("ALTER TABLE `orders` MODIFY COLUMN `ItemID` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cosid` VARCHAR(45) NOT NULL, MODIFY COLUMN `Biller` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cashier` VARCHAR(45) NOT NULL, MODIFY COLUMN `AgentId` VARCHAR(45) NOT NULL, MODIFY COLUMN `agent` VARCHAR(45) NOT NULL; ");
                    sql.Append("ALTER TABLE `estimate` MODIFY COLUMN `ItemID` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cosid` VARCHAR(45) NOT NULL, MODIFY COLUMN `Biller` VARCHAR(45) NOT NULL, MODIFY COLUMN `Cashier` VARCHAR(45) NOT NULL, MODIFY COLUMN `AgentId` VARCHAR(45) NOT NULL, MODIFY COLUMN `agent` VARCHAR(45) NOT NULL; ");
                    sql.Append("ALTER TABLE `staff_register` MODIFY COLUMN `id` VARCHAR(45) NOT NULL, MODIFY COLUMN `idstaff_register` VARCHAR(45) NOT NULL; ");
                    // The drop and the re-add are one ALTER, so the key moves to `id` in a single
                    // statement.
                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_register' AND INDEX_NAME = 'PRIMARY'") != "0")
                        sql.Append("ALTER TABLE `staff_register` DROP PRIMARY KEY, ADD PRIMARY KEY (`id`); ");
                    sql.Append("ALTER TABLE `supplier` MODIFY COLUMN `SupplierId` VARCHAR(45) NOT NULL; ");

                    // Rename customer.idd to slno and give it a unique index
                    string hasIdd = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'customer' AND COLUMN_NAME = 'idd'");
                    string hasSlnoIndex = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'customer' AND INDEX_NAME = 'slno_UNIQUE'");
                    // There are three cases. If `idd` is present and there is no index, the column
                    // is renamed and the index added together. If `idd` is present and the index
                    // already exists, it is only renamed. If `idd` is gone and there is no index,
                    // the index is added on `slno`. When both are done, nothing is appended.
                    if (hasIdd != "0" && hasSlnoIndex == "0")
                        sql.Append("ALTER TABLE `customer` CHANGE COLUMN `idd` `slno` INT NOT NULL AUTO_INCREMENT, ADD UNIQUE INDEX `slno_UNIQUE` (`slno` ASC) VISIBLE; ");
                    else if (hasIdd != "0")
                        sql.Append("ALTER TABLE `customer` CHANGE COLUMN `idd` `slno` INT NOT NULL AUTO_INCREMENT; ");
                    else if (hasSlnoIndex == "0")
                        sql.Append("ALTER TABLE `customer` ADD UNIQUE INDEX `slno_UNIQUE` (`slno` ASC) VISIBLE; ");

                    sql.Append("ALTER TABLE `expence` MODIFY COLUMN `expid` VARCHAR(45) NOT NULL; ");
                    sql.Append("ALTER TABLE `acctransaction` MODIFY COLUMN `entryno` VARCHAR(45) NOT NULL; ");
                    sql.Append("ALTER TABLE `journal` MODIFY COLUMN `jvno` VARCHAR(45) NOT NULL; ");

                    await addcol("", "", sql.ToString(), "", "", "5.2.0.68", "13-05-2026", 18);
                    await SetInvoiceNoCounters(jobcard, expense, itemuid, receipt, payment, contra, journal);
                }

                //5.2.0.68
                if (upvr == "5.2.0.68")
                {
                    string sql = "";
                    // MODIFY is used when the column exists and ADD otherwise, so in both cases
                    // the column ends up as VARCHAR(45) NOT NULL.
                    if (await CheckMysqlCol("", "staff_wage_config", "staff_id") == true)
                        sql += "ALTER TABLE `staff_wage_config` MODIFY COLUMN `staff_id` VARCHAR(45) NOT NULL ; ";
                    else
                        sql += "ALTER TABLE `staff_wage_config` ADD COLUMN `staff_id` VARCHAR(45) NOT NULL ; ";
                    if (await CheckMysqlCol("", "reorderlevel", "uid") == true)
                        sql += "ALTER TABLE `reorderlevel` MODIFY COLUMN `uid` VARCHAR(45) NOT NULL ; ";
                    else
                        sql += "ALTER TABLE `reorderlevel` ADD COLUMN `uid` VARCHAR(45) NOT NULL ; ";
                    await addcol("", "", sql, "", "", "5.2.0.69", "16-05-2026", 19);
                }

                //5.2.0.69 - verification only
                if (upvr == "5.2.0.69")
                {
                    if (await Verify_5_2_0_70())
                    {
                        await addcol("", "", "", "", "", "5.2.0.70", "20-05-2026", 19);
                    }
                }

                //5.2.0.70 - attendance: counter + scalar columns
                if (upvr == "5.2.0.70")
                {
                    var sql = "";
                    // 1) counter column for attendance
                    if (!await CheckMysqlCol("", "invoiceno", "attendance"))
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `attendance` INT NOT NULL DEFAULT 100000; ";
                    // 2) scalar columns on staff_attendance for analytical filtering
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
                    // colsReady is true when nothing needed adding; otherwise it is the result of
                    // the ALTER batch.
                    bool colsReady = sql == "" || await PelbeVanDb.MySQLWorkAsync(sql);
                    // The back-fills run before the version is recorded, so the later steps see
                    // filled columns. Errors are swallowed, so a failed back-fill never holds the
                    // version back.
                    try
                    {
                        // Back-fill scalar columns from existing JSON for any rows already inserted
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `staff_attendance` SET `idx` = COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.idx')), '') " +
                            "WHERE (`idx` = '' OR `idx` = '0') AND JSON_VALID(`moredetails`) AND JSON_EXTRACT(`moredetails`, '$.idx') IS NOT NULL;");
                        // Only rows whose att_date is NULL or zero, and whose JSON holds Datefrm,
                        // are touched, so rows that are already filled keep their value.
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `staff_attendance` SET `att_date` = DATE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Datefrm'))) " +
                            "WHERE (`att_date` IS NULL OR `att_date` = '0000-00-00') AND JSON_VALID(`moredetails`) AND JSON_EXTRACT(`moredetails`, '$.Datefrm') IS NOT NULL; ");
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `staff_attendance` SET `staff_id` = COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.StaffId')), '') " +
                            "WHERE (`staff_id` = '' OR `staff_id` = '0') AND JSON_VALID(`moredetails`) AND JSON_EXTRACT(`moredetails`, '$.StaffId') IS NOT NULL;");
                        // The counter takes the largest all-digit idx, or 100000 when there is
                        // none. For example, idx values '100004', '100010' and 'A7' give 100010.
                        // The counter is set only while it still holds its default of 100000.
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `invoiceno` SET `attendance` = (SELECT COALESCE(MAX(CAST(`idx` AS UNSIGNED)), 100000) FROM `staff_attendance` WHERE `idx` REGEXP '^[0-9]+$') " +
                            "WHERE `attendance` = 100000;");
                    }
                    catch { }
                    if (colsReady)
                        await addcol("", "", "", "", "", "5.2.0.71", "21-05-2026", 20);
                }

                //5.2.0.71 - indexes for analytical queries on staff_attendance
                if (upvr == "5.2.0.71")
                {
                    var sql =
@"
SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_attendance' AND INDEX_NAME = 'idx_staff_att_idx');
SET @s := IF(@cnt = 0, 'ALTER TABLE `staff_attendance` ADD INDEX `idx_staff_att_idx` (`idx`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
                    sql += @"
SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_attendance' AND INDEX_NAME = 'idx_staff_att_date_staff');
SET @s := IF(@cnt = 0, 'ALTER TABLE `staff_attendance` ADD INDEX `idx_staff_att_date_staff` (`att_date`, `staff_id`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
                    await addcol("", "", sql, "", "", "5.2.0.72", "21-05-2026", 21);
                }

                //5.2.0.72 - normalize attendance_logs into a dedicated table (JSON -> rows)
                if (upvr == "5.2.0.72")
                {
                    var sql =
@"
CREATE TABLE IF NOT EXISTS `attendance_logs` (
  `id` BIGINT NOT NULL AUTO_INCREMENT,
  `attendance_id` VARCHAR(45) NOT NULL DEFAULT '',
  `staff_id` VARCHAR(45) NOT NULL,
  `punch_time` DATETIME NOT NULL,
  `in_out` TINYINT NOT NULL DEFAULT 0,
  `machine_id` INT NOT NULL DEFAULT 0,
  `source` VARCHAR(30) NOT NULL DEFAULT 'Biometric',
  PRIMARY KEY (`id`),
  UNIQUE KEY `uk_staff_punch` (`staff_id`, `punch_time`),
  INDEX `idx_al_attendance` (`attendance_id`),
  INDEX `idx_al_staff_time` (`staff_id`, `punch_time`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci;
";
                    // JSON_TABLE turns each element of moredetails.logs into its own row, so an
                    // attendance row with three log entries yields three log rows. INSERT IGNORE
                    // with the unique (staff_id, punch_time) key drops repeats, so a rerun adds
                    // nothing new. A missing inOut or mid becomes 0.
                    sql += @"
INSERT IGNORE INTO `attendance_logs` (`attendance_id`, `staff_id`, `punch_time`, `in_out`, `machine_id`, `source`)
SELECT sa.`idx`, sa.`staff_id`,
       log.`punch_time`,
       COALESCE(log.`in_out`, 0),
       COALESCE(log.`mid`, 0),
       COALESCE(sa.`att_source`, 'Biometric')
FROM `staff_attendance` sa
CROSS JOIN JSON_TABLE(sa.`moredetails`, '$.logs[*]' COLUMNS (
  `punch_time` DATETIME PATH '$.time',
  `in_out` INT PATH '$.inOut',
  `mid` INT PATH '$.mid'
)) AS log
WHERE JSON_VALID(sa.`moredetails`) AND JSON_LENGTH(sa.`moredetails`, '$.logs') > 0;
";
                    await addcol("", "", sql, "", "", "5.2.0.73", "22-05-2026", 22);
                }

                //5.2.0.73 - cost centre management: add counter, create master, backfill
                if (upvr == "5.2.0.73")
                {
                    var sql = "";
                    // When added, the counter column starts at 0, which is the number the
                    // back-fill below counts up from.
                    if (!await CheckMysqlCol("", "invoiceno", "costcentre"))
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `costcentre` INT NOT NULL DEFAULT 0; ";
                    // Create the cost_centres table
                    sql += @"
CREATE TABLE IF NOT EXISTS `cost_centres` (
  `id` VARCHAR(45) NOT NULL,
  `name` VARCHAR(200) NOT NULL,
  `description` VARCHAR(500) NOT NULL DEFAULT '',
  `parent_id` VARCHAR(45) NULL DEFAULT NULL,
  `status` VARCHAR(20) NOT NULL DEFAULT 'active',
  PRIMARY KEY (`id`),
  INDEX `idx_cc_parent` (`parent_id`),
  CONSTRAINT `fk_cc_parent` FOREIGN KEY (`parent_id`) REFERENCES `cost_centres` (`id`) ON DELETE RESTRICT ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci;
";
                    // Back-fill cost_centres from existing pelbevan_pref JSON Cost Centre rows
                    sql += @"
INSERT INTO `cost_centres` (`id`, `name`, `description`)
SELECT
  @cc_row := @cc_row + 1,
  moredetails->>'$.CostCent' AS `name`,
  COALESCE(moredetails->>'$.Description', '') AS `description`
FROM `pelbevan_pref`
CROSS JOIN (SELECT @cc_row := (SELECT COALESCE(`costcentre`, 0) FROM `invoiceno` LIMIT 1)) AS init
WHERE `mode` = 'Cost Centre'
  AND JSON_VALID(`moredetails`)
  AND moredetails->>'$.CostCent' IS NOT NULL
  AND moredetails->>'$.CostCent' != '';
";
                    // Update invoiceno.costcentre to reflect actual max ID used
                    sql += @"
UPDATE `invoiceno` SET `costcentre` = (SELECT COALESCE(MAX(CAST(`id` AS UNSIGNED)), `costcentre`) FROM `cost_centres`) WHERE 1=1;
";
                    // The back-fill numbers Cost Centre rows from the counter upward with a
                    // session variable. A counter of 0 and three named rows give ids 1, 2 and 3,
                    // and the final UPDATE then sets the counter to 3. Rows with an empty or
                    // missing CostCent are skipped. The INSERT has no IGNORE, so an id already in
                    // cost_centres makes the batch fail.
                    await addcol("", "", sql, "", "", "5.2.0.74", "02-06-2026", 23);
                }

                //5.2.0.74 - audit columns (created_at / updated_at) on every existing table
                if (upvr == "5.2.0.74")
                {
                    MessageBox2.GetService().ShowI("Update 5.2.0.75 — Adding audit timestamps to all tables");
                    // The three helpers run in this order because the back-fill writes to the
                    // columns the first helper adds, and the indexes go on the filled column.
                    // Their errors are swallowed table by table, so the version moves on even when
                    // some tables were skipped.
                    await AddAuditColumnsToAllTables();
                    await BackfillCreatedAtFromExistingDates();
                    await AddCreatedAtIndexes();

                    await addcol("", "", "", "", "", "5.2.0.75", "10-06-2026", 24);
                }


                //5.2.0.75 - JobCard accounting rows follow disabled JobCard bills
                if (upvr == "5.2.0.75")
                {
                    string sql =
                        @" UPDATE `acctransaction` a " +
                        @"INNER JOIN `sales_items` s ON a.`Reference` = s.`InvoiceNo` AND s.`invoicetype` = 'JobCard' AND s.`BillStatus` = 'Disable' " +
                        @" SET a.`PelbevanRef` = 'Disable' " +
                        @"WHERE a.`PelbevanRef` != 'Disable' AND a.`Type` IN ('Invoice','ReturnInvoice','Roundoff'); " +
                        @" UPDATE `acctransaction` a " +
                        @"INNER JOIN `orders` o ON a.`Reference` = o.`InvoiceNo` AND o.`invoicetype` = 'JobCard' AND o.`BillStatus` = 'Disable' " +
                        @" SET a.`PelbevanRef` = 'Disable' " +
                        @"WHERE a.`PelbevanRef` != 'Disable' AND a.`Type` IN ('orders','Order','Roundoff'); ";

                    // Marks accounting rows Disable when their Reference is a JobCard bill whose
                    // BillStatus is Disable. For sales_items the matched types are Invoice,
                    // ReturnInvoice and Roundoff; for orders they are the order types and
                    // Roundoff. Rows that are already Disable are left out by the WHERE clause.
                    await addcol("", "", sql, "", "", "5.2.0.76", "12-06-2026", 25);
                }


                //5.2.0.76 - Universal Printer Server tables + columns
                if (upvr == "5.2.0.76")
                {
                    string sql = @"
CREATE TABLE IF NOT EXISTS `printer_configuration` (
  `id` int NOT NULL AUTO_INCREMENT,
  `Name` varchar(150) NOT NULL,
  `ServerHost` varchar(150) NOT NULL,
  `LocalPrinterName` varchar(255) NOT NULL,
  `Active` tinyint(1) NOT NULL DEFAULT 1,
  `moredetails` json NOT NULL,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;

CREATE TABLE IF NOT EXISTS `print_queue` (
  `id` int NOT NULL AUTO_INCREMENT,
  `PrinterID` int NOT NULL,
  `JobType` varchar(30) NOT NULL,
  `RefTable` varchar(60) NOT NULL,
  `RefInvoiceNo` varchar(60) NOT NULL,
  `RefMode` varchar(30) NOT NULL DEFAULT '',
  `BillFormat` varchar(150) NOT NULL,
  `Category` varchar(150) NOT NULL DEFAULT '',
  `RequestedByPC` varchar(150) NOT NULL,
  `Status` varchar(20) NOT NULL DEFAULT 'pending',
  `Attempts` int NOT NULL DEFAULT 0,
  `ErrorMessage` varchar(500) NOT NULL DEFAULT '',
  `moredetails` json NOT NULL,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  KEY `idx_print_queue_status` (`Status`),
  KEY `idx_print_queue_printer` (`PrinterID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
";
                    // The printer and batch columns are appended only when missing. The two CREATE
                    // TABLE statements already carry IF NOT EXISTS, so the whole batch can run
                    // again.
                    if (!await CheckMysqlCol("", "category", "printer_id"))
                    {
                        sql += "ALTER TABLE `category` ADD COLUMN `printer_id` int NULL AFTER `Printer`; ";
                    }
                    if (!await CheckMysqlCol("", "batches", "buyingprice"))
                    {
                        sql += "ALTER TABLE `batches` ADD COLUMN `buyingprice` DOUBLE NOT NULL DEFAULT 0; ";
                    }
                    if (!await CheckMysqlCol("", "batches", "buyingTax"))
                    {
                        sql += "ALTER TABLE `batches` ADD COLUMN `buyingTax` DOUBLE NOT NULL DEFAULT 0; ";
                    }
                    if (!await CheckMysqlCol("", "batches", "sellingprice"))
                    {
                        sql += "ALTER TABLE `batches` ADD COLUMN `sellingprice` DOUBLE NOT NULL DEFAULT 0; ";
                    }
                    if (!await CheckMysqlCol("", "batches", "sellingTax"))
                    {
                        sql += "ALTER TABLE `batches` ADD COLUMN `sellingTax` DOUBLE NOT NULL DEFAULT 0; ";
                    }
                    if (!await CheckMysqlCol("", "batches", "moredetails"))
                    {
                        sql += "ALTER TABLE `batches` ADD COLUMN `moredetails` JSON NOT NULL; ";
                    }
                    await addcol("", "", sql, "", "", "5.2.0.77", "27-06-2026", 26);
                }


                //5.2.0.77 - index on acctransaction (PelbevanRef, Type)
                if (upvr == "5.2.0.77")
                {
                    string sql =
                        "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'acctransaction' AND INDEX_NAME = 'idx_acctransaction_sincaref_type'); " +
                        "SET @s := IF(@cnt = 0, 'ALTER TABLE `acctransaction` ADD INDEX `idx_acctransaction_sincaref_type` (`PelbevanRef`, `Type`)', 'SELECT 1'); " +
                        "PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
                    await addcol("", "", sql, "", "", "5.2.0.78", "09-07-2026", 27);
                }

                //5.2.0.78 - service booking (appointments/tokens) + room master + room type tables
                // plus the invoiceno.booking counter and a backfill of invoiceno.stocktransfer
                if (upvr == "5.2.0.78")
                {
                    // The three tables come first with IF NOT EXISTS, and the invoiceno counters
                    // are appended afterwards, only when they are missing.
                    string sql =
@"CREATE TABLE IF NOT EXISTS `service_booking` (
  `id` int NOT NULL AUTO_INCREMENT,
  `BookingNo` varchar(50) NOT NULL DEFAULT '',
  `TokenNo` int NOT NULL DEFAULT 0,
  `BookingType` varchar(50) NOT NULL DEFAULT '',
  `CustomerName` varchar(200) NOT NULL DEFAULT '',
  `CustomerPhone` varchar(50) NOT NULL DEFAULT '',
  `BookingTime` datetime NOT NULL,
  `EndTime` datetime NOT NULL,
  `DurationMin` int NOT NULL DEFAULT 30,
  `Resource` varchar(100) NOT NULL DEFAULT '',
  `Status` varchar(20) NOT NULL DEFAULT 'Pending', 
  `Notes` varchar(500) NOT NULL DEFAULT '',
  `moredetails` json NOT NULL,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  KEY `idx_service_booking_time` (`BookingTime`),
  KEY `idx_service_booking_end` (`EndTime`),
  KEY `idx_service_booking_status` (`Status`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;

CREATE TABLE IF NOT EXISTS `room_type` (
  `id` int NOT NULL AUTO_INCREMENT,
  `Name` varchar(100) NOT NULL,
  `Capacity` int NOT NULL DEFAULT 2,
  `Rate` double NOT NULL DEFAULT 0,
  `Notes` varchar(300) NOT NULL DEFAULT '',
  `moredetails` json NOT NULL,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;

CREATE TABLE IF NOT EXISTS `room_master` (
  `id` int NOT NULL AUTO_INCREMENT,
  `RoomNo` varchar(50) NOT NULL,
  `Block` varchar(100) NOT NULL DEFAULT '',
  `Floor` varchar(50) NOT NULL DEFAULT '',
  `TypeId` int NOT NULL DEFAULT 0,
  `Status` varchar(20) NOT NULL DEFAULT 'Active',
  `Notes` varchar(300) NOT NULL DEFAULT '',
  `moredetails` json NOT NULL,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  UNIQUE KEY `uk_room_no` (`RoomNo`),
  KEY `idx_room_master_block` (`Block`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
";
                    if (!await CheckMysqlCol("", "invoiceno", "booking"))
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `booking` int NOT NULL DEFAULT 10000; ";
                    if (!await CheckMysqlCol("", "invoiceno", "bookingtoken"))
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `bookingtoken` int NOT NULL DEFAULT 0; ";
                    // The stocktransfer counter is added and filled in the same step, only when
                    // the column is new. It takes the largest numeric transferid, or 10000 when
                    // the table has none.
                    if (!await CheckMysqlCol("", "invoiceno", "stocktransfer"))
                        sql += "ALTER TABLE `invoiceno` ADD COLUMN `stocktransfer` int NOT NULL DEFAULT 10000; " +
                               "UPDATE `invoiceno` SET `stocktransfer` = (SELECT COALESCE(MAX(CAST(`transferid` AS UNSIGNED)),10000) FROM `stocktransfer`); ";
                    await addcol("", "", sql, "", "", "5.2.0.79", "24-07-2026", 28);
                }

                //5.2.0.79 - remote session log table
                if (upvr == "5.2.0.79")
                {
                    string sql =
@"CREATE TABLE IF NOT EXISTS `remote_session_log` (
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
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
";
                    await addcol("", "", sql, "", "", "5.2.0.80", "25-07-2026", 29);
                }

                //5.2.0.80 - printer / printer_id columns on maincat, subcat, items; retype category printer columns
                if (upvr == "5.2.0.80")
                {
                    string sql = "";
                    // AddColumnIfMissing embeds the definition inside a single-quoted SQL string, so quotes are
                    // doubled. DEFAULT '''' becomes DEFAULT '' when the prepared ALTER runs. The
                    // category lines below are plain statements and use '' directly.
                    sql += AddColumnIfMissing("maincat", "printer", "VARCHAR(255) NOT NULL DEFAULT ''''");
                    sql += AddColumnIfMissing("maincat", "printer_id", "VARCHAR(255) NULL DEFAULT NULL");
                    sql += AddColumnIfMissing("subcat", "printer", "VARCHAR(255) NOT NULL DEFAULT ''''");
                    sql += AddColumnIfMissing("subcat", "printer_id", "VARCHAR(255) NULL DEFAULT NULL");
                    sql += AddColumnIfMissing("items", "printer", "VARCHAR(255) NOT NULL DEFAULT ''''");
                    sql += AddColumnIfMissing("items", "printer_id", "VARCHAR(255) NULL DEFAULT NULL");
                    // The category columns already exist from earlier steps, so they are re-typed
                    // directly rather than through the guard.
                    sql += "ALTER TABLE `category` MODIFY COLUMN `printer_id` VARCHAR(255) NULL DEFAULT NULL; ";
                    sql += "ALTER TABLE `category` MODIFY COLUMN `Printer` VARCHAR(255) NOT NULL DEFAULT ''; ";
                    await addcol("", "", sql, "", "", "5.2.0.81", "27-07-2026", 30);
                }

                //5.2.0.81 - galnorio_outbox table plus indexes on acctransaction(AccountCr,date)
                // and (AccountDr,date)
                if (upvr == "5.2.0.81")
                {
                    // The unique key allows one outbox row per entity type and id, and the
                    // dispatch index covers lookups by status and next_attempt.
                    string sql = @"CREATE TABLE IF NOT EXISTS `galnorio_outbox` (
  `id` BIGINT NOT NULL AUTO_INCREMENT,
  `entity_type` VARCHAR(32) NOT NULL,
  `entity_id` VARCHAR(100) NOT NULL,
  `status` VARCHAR(16) NOT NULL DEFAULT 'PENDING',
  `dirty_seq` BIGINT NOT NULL DEFAULT 0,
  `synced_seq` BIGINT NOT NULL DEFAULT 0,
  `synced_upto` DATETIME NULL DEFAULT NULL,
  `attempts` INT NOT NULL DEFAULT 0,
  `next_attempt` BIGINT NOT NULL DEFAULT 0,
  `error` VARCHAR(500) NOT NULL DEFAULT '',
  `queued_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `moredetails` JSON NOT NULL,
  `created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  UNIQUE KEY `uq_galnorio_outbox_entity` (`entity_type`,`entity_id`),
  KEY `ix_galnorio_outbox_dispatch` (`status`,`next_attempt`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci; ";
                    sql += @"
SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'acctransaction' AND INDEX_NAME = 'idx_acctransaction_cr_date');
SET @s := IF(@cnt = 0, 'ALTER TABLE `acctransaction` ADD INDEX `idx_acctransaction_cr_date` (`AccountCr`, `date`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;

SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'acctransaction' AND INDEX_NAME = 'idx_acctransaction_dr_date');
SET @s := IF(@cnt = 0, 'ALTER TABLE `acctransaction` ADD INDEX `idx_acctransaction_dr_date` (`AccountDr`, `date`)', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;
";
                    await addcol("", "", sql, "", "", "5.2.0.82", "06-08-2026", 31);
                }

                //5.2.0.82 - Covering indexes on sales_items, orders and estimate
                if (upvr == "5.2.0.82")
                {
                    string sql = @"SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items' AND INDEX_NAME = 'idx_si_date_cover'); SET @s := IF(@cnt = 0, 'ALTER TABLE `sales_items` ADD INDEX `idx_si_date_cover` (`Date`, `invoicetype`, `BillStatus`, `InvoiceNo`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales_items' AND INDEX_NAME = 'idx_si_invoice_group'); SET @s := IF(@cnt = 0, 'ALTER TABLE `sales_items` ADD INDEX `idx_si_invoice_group` (`InvoiceNo`, `BillStatus`, `invoicetype`, `Ref`, `Date`, `Time`, `GTotal`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'orders' AND INDEX_NAME = 'idx_o_date_cover'); SET @s := IF(@cnt = 0, 'ALTER TABLE `orders` ADD INDEX `idx_o_date_cover` (`Date`, `BillStatus`, `InvoiceNo`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'orders' AND INDEX_NAME = 'idx_o_invoice_group'); SET @s := IF(@cnt = 0, 'ALTER TABLE `orders` ADD INDEX `idx_o_invoice_group` (`InvoiceNo`, `BillStatus`, `Date`, `Time`, `GTotal`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt; SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'estimate' AND INDEX_NAME = 'idx_e_date_cover'); SET @s := IF(@cnt = 0, 'ALTER TABLE `estimate` ADD INDEX `idx_e_date_cover` (`Date`, `invoicetype`, `BillStatus`, `InvoiceNo`)', 'SELECT 1'); PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
                    // The same count-then-prepare guard is used for each of five covering indexes,
                    // all in one string, so a rerun skips the indexes that already exist.
                    await addcol("", "", sql, "", "", "5.2.0.83", "11-08-2026", 32);
                }
            }
            catch (Exception EX)
            {
                // Only the message is shown. The method still reads and returns the current
                // version below.
                MessageBox2.GetService().ShowE(EX.Message);
            }
            // Read again here so that the caller gets the version written by the deepest nested
            // pass, not the value seen on entry.
            return await PelbeVanDb.MySQLStringAsync("select `version` from `update`");
        }



        // ----------------------------------------------------------------
        // Invoice Counter Seeding: Retrieving actual counter values from existing data
        // ----------------------------------------------------------------
        private static async Task<(string jobcard, string expense, string itemuid,
            string receipt, string payment, string contra, string journal)> GetInvoiceNoCounters()
        {
            // jobcard is seeded from the old invoicenoOrder counter. The others take the largest
            // existing id of their kind, or a fixed start value when there is none. All values
            // come back as text and are later spliced unquoted into SQL by SetInvoiceNoCounters.
            string jobcard = await PelbeVanDb.MySQLStringAsync("SELECT `invoicenoOrder` FROM `invoiceno` LIMIT 1");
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
                // Only the row with global_pref = '' is changed. Every value goes in unquoted, so
                // each must be numeric text; an empty value leaves a bare `=` and the statement
                // fails.
                string sql = $"UPDATE `invoiceno` SET `jobcard` = {jobcard}, `expense` = {expense}, `itemuid` = {itemuid}, `receipt` = {receipt}, `payment` = {payment}, `contra` = {contra}, `journal` = {journal} WHERE `global_pref` = ''; ";
                await PelbeVanDb.MySQLWorkAsync(sql);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("SyncInvoiceNoCounters: " + ex.Message);
            }
        }

        // ----------------------------------------------------------------
        // 5.2.0.70 Complete Verification
        // Verifies all 5.2.0.68 and 5.2.0.69 changes were applied correctly.
        // PelbeVan will not proceed to the next version if any verification fails.
        // ----------------------------------------------------------------
        private static async Task<bool> Verify_5_2_0_70()
        {
            // Collects every problem rather than stopping at the first, so one dialog lists them
            // all.
            List<string> errors = new List<string>();

            // --- 5.2.0.68 Checks: Counter consolidation ---

            // 1. Verify invoiceno has all counter columns
            string[] expectedCols = { "global_pref", "exchange", "expense", "jobcard", "itemuid", "receipt", "payment", "contra", "journal" };
            foreach (var col in expectedCols)
            {
                // Each missing counter column adds one error line. The count is compared as text
                // with "0".
                if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND COLUMN_NAME = '{col}'") == "0")
                    errors.Add($"invoiceno: missing column `{col}`");
            }

            // 2. Verify unique index on global_pref
            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND INDEX_NAME = 'uk_global_pref'") == "0")
                errors.Add("invoiceno: missing unique key `uk_global_pref`");

            // 3. Verify the single row exists with global_pref = ''
            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `invoiceno` WHERE `global_pref` = ''") == "0")
                errors.Add("invoiceno: no row found with global_pref = '' (counters not initialized)");
            else
            {
                // 4. Verify counter values match the actual max values from data
                string dbExpense = await PelbeVanDb.MySQLStringAsync("SELECT `expense` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1");
                string dbJobcard = await PelbeVanDb.MySQLStringAsync("SELECT `jobcard` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1");
                string dbItemuid = await PelbeVanDb.MySQLStringAsync("SELECT `itemuid` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1");
                string dbReceipt = await PelbeVanDb.MySQLStringAsync("SELECT `receipt` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1");
                string dbPayment = await PelbeVanDb.MySQLStringAsync("SELECT `payment` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1");
                string dbContra = await PelbeVanDb.MySQLStringAsync("SELECT `contra` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1");
                string dbJournal = await PelbeVanDb.MySQLStringAsync("SELECT `journal` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1");

                // Compare against actual max values from data
                string actualExpense = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`expid`, SIGNED)),1000) FROM `expence`");
                string actualItemuid = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`UID`, SIGNED)),10000) FROM `items` LIMIT 1");
                string actualReceipt = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`entryno`, SIGNED)),100000) FROM `acctransaction` WHERE `Type`='Receipt' LIMIT 1");
                string actualPayment = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`entryno`, SIGNED)),100000) FROM `acctransaction` WHERE `Type`='Payment' LIMIT 1");
                string actualContra = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`entryno`, SIGNED)),100000) FROM `acctransaction` WHERE `Type`='Contra' LIMIT 1");
                string actualJournal = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`jvno`, SIGNED)),100000) FROM `journal` LIMIT 1");

                bool syncNeeded = false;
                if (dbExpense != actualExpense) { errors.Add($"invoiceno: `expense` is {dbExpense}, expected {actualExpense}"); syncNeeded = true; }
                if (dbItemuid != actualItemuid) { errors.Add($"invoiceno: `itemuid` is {dbItemuid}, expected {actualItemuid}"); syncNeeded = true; }
                if (dbReceipt != actualReceipt) { errors.Add($"invoiceno: `receipt` is {dbReceipt}, expected {actualReceipt}"); syncNeeded = true; }
                if (dbPayment != actualPayment) { errors.Add($"invoiceno: `payment` is {dbPayment}, expected {actualPayment}"); syncNeeded = true; }
                if (dbContra != actualContra) { errors.Add($"invoiceno: `contra` is {dbContra}, expected {actualContra}"); syncNeeded = true; }
                if (dbJournal != actualJournal) { errors.Add($"invoiceno: `journal` is {dbJournal}, expected {actualJournal}"); syncNeeded = true; }

                // A mismatch is repaired in place, but its error stays in the list, so this call
                // still returns false and the version stays. On the next call the repaired values
                // match and, if nothing else fails, the check passes.
                if (syncNeeded)
                {
                    // Auto-fix: update stale counters to actual max values
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `invoiceno` SET `expense` = {actualExpense}, `itemuid` = {actualItemuid}, " +
                        $"`receipt` = {actualReceipt}, `payment` = {actualPayment}, `contra` = {actualContra}, `journal` = {actualJournal} " +
                        $"WHERE `global_pref` = ''");
                    MessageBox2.GetService().ShowI("5.2.0.70: Repaired invoiceno counter values");
                }
            }

            // 5. Verify all relevant tables now have VARCHAR(45) for the converted columns
            var tableColChecks = new[]
            {
                // Items master
                ("items", "UID"),
                ("codeadv", "maincode"),
                // Sales items tables
                ("sales_items", "ItemID"), ("sales_items", "Cosid"), ("sales_items", "Biller"),
                ("sales_items", "Cashier"), ("sales_items", "AgentId"), ("sales_items", "agent"),
                ("sales_items_temp", "ItemID"), ("sales_items_temp", "Cosid"), ("sales_items_temp", "Biller"),
                ("sales_items_temp", "Cashier"), ("sales_items_temp", "AgentId"), ("sales_items_temp", "agent"),
                ("orders", "ItemID"), ("orders", "Cosid"), ("orders", "Biller"),
                ("orders", "Cashier"), ("orders", "AgentId"), ("orders", "agent"),
                ("estimate", "ItemID"), ("estimate", "Cosid"), ("estimate", "Biller"),
                ("estimate", "Cashier"), ("estimate", "AgentId"), ("estimate", "agent"),
                // Staff
                ("staff_register", "id"), ("staff_register", "idstaff_register"),
                // Supplier
                ("supplier", "SupplierId"),
                // Finance
                ("expence", "expid"), ("acctransaction", "entryno"), ("journal", "jvno"),
                ("staff_wage_config", "staff_id"), ("reorderlevel", "uid"),
            };

            foreach (var (table, col) in tableColChecks)
            {
                // COLUMN_TYPE is compared with lowercase 'varchar(45)', as INFORMATION_SCHEMA
                // reports it. An empty result means the column or its table is missing.
                string typeVal = await PelbeVanDb.MySQLStringAsync($"SELECT COLUMN_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{table}' AND COLUMN_NAME = '{col}'");
                if (string.IsNullOrEmpty(typeVal))
                    errors.Add($"{table}: column `{col}` not found");
                else if (typeVal != "varchar(45)")
                    errors.Add($"{table}.{col}: type is `{typeVal}`, expected `varchar(45)`");
            }

            // 6. Verify staff_jobtitle has `dept` column
            if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_jobtitle' AND COLUMN_NAME = 'dept'") == "0")
                errors.Add("staff_jobtitle: missing column `dept`");

            // 7. Verify customer slno rename
            if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'customer' AND COLUMN_NAME = 'slno'") == "0")
                errors.Add("customer: column `slno` not found (rename from `idd` may have failed)");

            // 8. Report results
            if (errors.Count > 0)
            {
                // Any error makes the method return false, which keeps the caller from calling
                // addcol for 5.2.0.70.
                string msg = $"5.2.0.70 Verification found issues:\n" + string.Join("\n", errors) + "\n\nRestart PelbeVan to continue.";
                await MessageBox2.GetService().ShowMD(msg, "", ZendeRix.Constants.MessageBoxButton.OK,
                    ZendeRix.Constants.MessageBoxImage.None);
                return false;
            }
            else
            {
                MessageBox2.GetService().ShowS("5.2.0.70: All 5.2.0.68 & 5.2.0.69 changes verified successfully");
                return true;
            }
        }

        /// <summary>
        /// Gives each preproduction row a production_id. It first copies the ProductionId stored in
        /// its moredetails JSON, then assigns new numbers continuing the `production` counter in
        /// invoiceno to rows still empty. Each new number also gets a moredetails row holding an
        /// empty JSON object, and the counter is raised to the last number used. The method returns
        /// early once no row has an empty production_id, and it shows any error instead of
        /// throwing.
        /// </summary>
        public static async Task MoveProductionIdToNewColumn()
        {
            try
            {
                if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM preproduction WHERE `production_id` = '';") == "0")
                    return;

                // COALESCE maps a missing ProductionId path to 'UNKNOWN', so only rows whose JSON
                // holds the key are copied.
                await PelbeVanDb.MySQLWorkAsync("UPDATE `preproduction` SET `production_id` = JSON_UNQUOTE(`moredetails`->'$.ProductionId') WHERE COALESCE(`moredetails`->'$.ProductionId', 'UNKNOWN') != 'UNKNOWN' ;");

                if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM preproduction WHERE `production_id` = '';") == "0")
                    return;

                // ORDER BY id hands out the new numbers in row order.
                string query = @"SELECT `id` FROM preproduction WHERE `production_id` = '' ORDER BY `id` ;";
                List<string> _ids = new List<string>();
                bool count = false;
                await foreach (var preProduction in PelbeVanDb.MySQLStreamAsync(query, r => new Preproduction()
                {
                    Id = r.GetInt32("id")
                }))
                {
                    count = true;
                    _ids.Add(preProduction.Id.ToString());
                }
                if (count == false)
                    return;

                if (!_ids.Any())
                    return;

                int currentMax = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT `production` FROM `invoiceno`;"));
                int newMax = currentMax;
                List<string> updates = new List<string>();

                foreach (var id in _ids)
                {
                    // With production at 1005 and rows 7 and 9 left, row 7 gets 1006, row 9 gets
                    // 1007, and the counter is set to 1007. All updates, inserts and the counter
                    // write go out as one batch.
                    newMax = newMax + 1;
                    updates.Add(
                        $"UPDATE `preproduction` SET `production_id` = '{newMax}' WHERE `id` = '{id}'; " +
                        $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{{}}', 'preproduction', 'production', '{newMax}');"
                    );
                }
                // newMax differs from currentMax whenever at least one id was collected, so the
                // batch runs only when there is something to number.
                if (newMax != currentMax)
                {
                    string updateSql = string.Join(" ", updates);
                    await PelbeVanDb.MySQLWorkAsync($"{updateSql} UPDATE `invoiceno` SET `production` = '{newMax}';");
                }

            }
            catch (Exception EX)
            {
                MessageBox2.GetService().ShowE(EX.Message);
            }
        }

        /// <summary>
        /// Converts passwords of v1 or blank-version logins with ZendeRixHelper.Encrypt and marks
        /// them v2, so a second run finds nothing to do. All updates are sent as one batch after
        /// the read stream ends.
        /// </summary>
        public static async Task EncryptLoginPasswords()
        {
            List<string> _updateQueries = new List<string>();
            await foreach (Login row in PelbeVanDb.MySQLStreamAsync<Login>("SELECT `id`, `pwd` FROM `login` WHERE `log_v` = 'v1' OR `log_v` ='';", r => new Login
            {
                Id = r.GetInt32("id"),
                Pwd = r.GetString("pwd")
            }))
            {
                // The encrypted text is placed straight between single quotes in the UPDATE, and
                // rows are matched by their numeric id.
                string encryptedPassword = ZendeRixHelper.Encrypt(row.Pwd, "<ENCRYPTION_KEY>");
                _updateQueries.Add(
                    string.Format($@"UPDATE `login` SET `pwd` = '{encryptedPassword}', `log_v` = 'v2' WHERE `id` = {row.Id};")
                );
            }
            if (_updateQueries.Any())
                await PelbeVanDb.MySQLWorkAsync(string.Join(" ", _updateQueries));

        }
        /// <summary>
        /// For every preproduction row, collects the recipe lines in `production` whose prd_id
        /// equals the row's ItemIDPre, joined with the item's name, prices and VAT. These are
        /// stored as a productionMore JSON in the row's moredetails. Rows with no recipe lines are
        /// skipped and keep their value. Each ingredient carries the row's own QuantityPre as
        /// PrdQty. A failure on one row is shown, and the loop moves on to the next row.
        /// </summary>
        private static async Task AddMoreToPrevProduction()
        {
            await foreach (Preproduction row in PelbeVanDb.MySQLStreamAsync<Preproduction>($"SELECT * FROM preproduction ", r => new Preproduction
            {
                Id = r["id"] is DBNull ? null : Convert.ToInt32(r["id"]),
                ItemIDPre = r["ItemIDPre"] is DBNull ? "" : r["ItemIDPre"].ToString(),
                QuantityPre = r["QuantityPre"] is DBNull ? "" : r["QuantityPre"].ToString()

            }))
            {
                string _pid = row.Id.ToString();
                string _PrdQty = row.QuantityPre;

                List<ProductionItemRow> _prodItems = new List<ProductionItemRow>();
                await foreach (var prodid in PelbeVanDb.MySQLStreamAsync<ProductionItemRow>($"SELECT p.`ingredient_id`,`prd_id`, p.`ingredient_qty`, i.`Name`, i.`BuyingPrice`, i.`SellingPrice`, i.`VAT` FROM `production` p LEFT OUTER JOIN `items` i ON p.`ingredient_id`=i.`UID` WHERE `prd_id`='" + PelbeVanDb.MEs(row.ItemIDPre) + "'  ", r => new ProductionItemRow
                {
                    IngredientId = r["ingredient_id"] is DBNull ? "" : r["ingredient_id"].ToString(),
                    PrdId = r["prd_id"] is DBNull ? "" : r["prd_id"].ToString(),
                    IngredientQty = r["ingredient_qty"] is DBNull ? "" : r["ingredient_qty"].ToString(),
                    Name = r["Name"] is DBNull ? "" : r["Name"].ToString(),
                    BuyingPrice = r["BuyingPrice"] is DBNull ? "" : r["BuyingPrice"].ToString(),
                    SellingPrice = r["SellingPrice"] is DBNull ? "" : r["SellingPrice"].ToString(),
                    VAT = r["VAT"] is DBNull ? "" : r["VAT"].ToString()

                }))
                {
                    _prodItems.Add(prodid);
                }
                if (_prodItems.Count == 0) continue;
                try
                {
                    productionMore _proditem = new productionMore();
                    // The list is cleared before filling, so each row's JSON holds only the
                    // ingredients collected for that row.
                    _proditem.prePrd.Clear();
                    foreach (var prod in _prodItems)
                    {
                        _proditem.prePrd.Add(new PreProductionModel()
                        {
                            uid = prod.IngredientId,
                            name = prod.Name,
                            qty = ZendeRixHelper.ToDouble(prod.IngredientQty),
                            bp = ZendeRixHelper.ToDouble(prod.BuyingPrice),
                            sp = ZendeRixHelper.ToDouble(prod.SellingPrice),
                            tx = ZendeRixHelper.ToDouble(prod.VAT),
                            PrdQty = ZendeRixHelper.ToDouble(_PrdQty)
                        });
                    }
                    string _json = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(_proditem));
                    // Rows are matched by the id read from the outer stream, so each write touches
                    // exactly the row it was built for.
                    await PelbeVanDb.MySQLWorkAsync("UPDATE `preproduction` SET `moredetails` ='" + _json + "' WHERE `id` = '" + _pid + "'; ");
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowE(ex.Message + "\nPreProduction Adding Error", "moredetails");
                }
            }
            return;
        }

        /// <summary>
        /// Checks if a column exists in the specified table. If it exists, builds an ALTER statement to modify it.
        /// If it does not exist, builds an ALTER statement to add it.
        /// </summary>
        /// <param name="tbl">Table name.</param>
        /// <param name="column">Column name to add or modify.</param>
        /// <param name="type">The data type (e.g. INT, VARCHAR(45)).</param>
        /// <param name="defaultValue">Default value if applicable (or '' for none).</param>
        /// <param name="extra">Extra definitions (for example, UNSIGNED).</param>
        /// <param name="position">Position modifier (BEFORE/AFTER or empty).</param>
        /// <returns>The constructed SQL statement.</returns>
        private static async Task<string> AddColumnOrAlter(string tbl, string column, string type, string defaultValue, string extra, string position, bool NotNull)
        {
            // DEFAULT is always emitted with the value in quotes. For ("t", "c", "INT", "0", "",
            // "AFTER x", true), the result is ALTER TABLE `t` ADD COLUMN `c` INT NOT NULL DEFAULT
            // '0'  AFTER x; With NotNull false, the NOT NULL part is left blank.
            if (await CheckMysqlCol("", tbl, column) == false)
            {
                return $"ALTER TABLE `{tbl}` ADD COLUMN `{column}` {type} {(NotNull ? "NOT NULL" : "")} DEFAULT '{defaultValue}' {extra} {position};";
            }
            else
            {
                return $"ALTER TABLE `{tbl}` MODIFY COLUMN `{column}` {type} {(NotNull ? "NOT NULL" : "")} DEFAULT '{defaultValue}' {extra} {position};";
            }
        }
        //Always Add Row to VersionUpdate 
        private static async Task<bool> addcol(string tbl, string mode, string beforesql, string type, string postedsql, string ver, string date, int minBuild = 0)
        {
            // On every path the version write is appended to the caller's SQL. On success,
            // UpdatePelbevan is called before returning, so a true result means the later chain
            // has already run. With a table and a column name, the column is first probed with
            // SHOW COLUMNS … LIKE, so `_` or `%` in the name would act as wildcards. Without them,
            // beforesql and the version write run directly.
            MessageBox2.GetService().ShowI("Update " + ver);
            bool isSuccess = false;
            string _addAppBuild = "";
            // min_build is written only when the caller passes a positive build number. For
            // example, 5 adds ,`min_build`='5' to the SET list of the version update.
            if (minBuild > 0)
            {
                _addAppBuild = $",`min_build`='{minBuild}'";
            }
            if (string.IsNullOrEmpty(mode) == false)
            {
                ColumnInfoRow? Field = null;
                // Only the first matching row matters, so the loop stops after it.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync<ColumnInfoRow>("SHOW COLUMNS FROM `" + tbl + "` LIKE '" + mode + "';", r => new ColumnInfoRow
                {
                    Field = r["Field"] is DBNull ? "" : r["Field"].ToString(),
                }))
                {
                    Field = row;
                    break;
                }
                if (Field == null)
                {
                    // The new column is added on its own first. beforesql and postedsql run only
                    // if that succeeded, so a failed ADD returns false without touching the
                    // version.
                    if (await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `" + tbl + "` ADD COLUMN `" + mode + "` " + type + " NOT NULL;"))
                    {
                        postedsql = postedsql + $"UPDATE `update` SET `version` = '{ver}',`Date`='{date}' {_addAppBuild};";

                        if (await PelbeVanDb.MySQLWorkAsync(beforesql + postedsql))
                        {
                            MessageBox2.GetService().ShowS("Updated " + ver);
                            await UpdatePelbevan();
                            isSuccess = true;

                        }
                    }
                }
                else
                {
                    // The column is already present, yet beforesql and postedsql still run, so a
                    // CHANGE passed by the caller is applied in either case.
                    postedsql = postedsql + $"UPDATE `update` SET `version` = '{ver}',`Date`='{date}' {_addAppBuild};";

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
                postedsql = postedsql + $"UPDATE `update` SET `version` = '{ver}',`Date`='{date}' {_addAppBuild} ;";
                // An empty beforesql runs postedsql alone. Both branches send the same text, since
                // '' + postedsql is postedsql.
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
                MessageBox2.GetService().ShowS("Skip and Updated " + ver);
            }
            return isSuccess;
        }
        /// <summary>
        /// Runs sql1 plus the version update, and reports to the central service only on success.
        /// It does not call UpdatePelbevan, so the pass ends after this step.
        /// </summary>
        private static async Task UpdateVertion(string Vertion, string sql1, string datex)
        {
            MessageBox2.GetService().ShowI("Update " + Vertion);
            // The version write is appended after sql1, so an empty sql1 only records the version.
            sql1 = sql1 + $"UPDATE `update` SET `version` = '{Vertion}',`Date`='{datex}'; ";


            if (await PelbeVanDb.MySQLWorkAsync(sql1))
            {
                bk<string, string, string> bin = new bk<string, string, string>
                    (ZendeRix.Models.SettingsModel._PelbevanSet.SystemIDv2,
                    Vertion.Replace(".", ""),
                    DateTime.Now.ToString("dd-MM-yyyy"));
                var result = await ZendeRixHelper.RestPost("pelbevan_ver_update", bin);
                MessageBox2.GetService().ShowS("Updated " + Vertion);
            }
            else
            {
                MessageBox2.GetService().ShowE("Update " + Vertion + " Error");
            }
        }
        private static async Task<bool> CheckMysqlCol(string? Database, string tablename, string colname)
        {
            string Dosql = "";
            // An empty Database falls back to the cached name. If that is also empty, the schema
            // filter is dropped and a column with that name in any visible schema counts.
            if (string.IsNullOrEmpty(Database) == true)
                Database = _currentDbName;
            if (string.IsNullOrEmpty(Database) == false)
                Dosql = $" TABLE_SCHEMA ='{Database}' AND ";

            string result = await PelbeVanDb.MySQLStringAsync("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE " + Dosql + "  TABLE_NAME ='" + tablename + "' AND  COLUMN_NAME = '" + colname + "' ");
            // The match is exact text equality with the returned name, so a result that differs
            // only in letter case returns false.
            if (colname == result)
                return true;
            return false;
        }

        /// <summary>
        /// Fetch app build number on connected exclusivly using update table
        /// By default releaseNo+1 will be build no saved update table
        /// </summary>
        /// <returns></returns>
        public static async Task<int> FindAppBuildNo()
        {
            // A stored value of 0, as on a row written before min_build existed, falls back to the
            // running build plus one. For example, build 40 gives 41.
            int mbld = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT `min_build` FROM `update`;"));
            if (mbld == 0) //default update record
                mbld = ZendeRix.Models.PelbevanPref._runtime.CurrentAppBuld + 1;
            return mbld;
        }

        // ===========================================================
        // AUDIT UPGRADE SUPPORT HELPERS (5.2.0.75)
        // ---------------------------------------------------------------
        // These run only on the 5.2.0.75 migration step.  They:
        //   1. Add created_at/updated_at to every existing base table
        //   2. Prefill created_at/updated_at from the legacy date columns
        //   3. Add indexes on created_at for all functional tables
        // ===========================================================

        private static readonly string[] _allTables = new[]
        {
            "accgroupmain", "accgroups",
            "account_balance",
            "accounts",
            "acctransaction",
            "activities",
            "agent", "agentac",
            "attendance_logs",
            "batches",
            "brand",
            "category",
            "centralsyncactivity",
            "cheque_managemrnt",
            "codeadv",
            "company",
            "complaints",
            "cost_centres",
            "customer", "customergroup",
            "customerpoint",
            "daily_closing",
            "damagestatusadd",
            "deals",
            "estimate",
            "expence",
            "goodsreceipt",
            "inventory",
            "invoiceno",
            "items",
            "itemvariant",
            "jobcard",
            "journal",
            "leads",
            "location",
            "login",
            "lpo",
            "maincat",
            "message_templates",
            "moredetails",
            "offers",
            "opening",
            "orders",
            "poslog",
            "powerof", "powers",
            "preproduction",
            "production",
            "purchaserequesition",
            "quntityin",
            "reorderlevel",
            "sales_items", "sales_items_temp",
            "serviceadd", "servicestatusadd",
            "shift_master",
            "pelbevan_pref",
            "sincareports",
            "staff_attendance",
            "staff_jobtitle",
            "staff_register",
            "staff_wage_config",
            "staff_workflow",
            "stock_available",
            "stocktransfer", "stocktransferv2",
            "subcat",
            "supplier",
            "syc",
            "sycdown",
            "update",
            "userlog",
            "galnorio_inbox",
            "galnorio_outbox",
        };


        /// <summary>
        /// Adds created_at and updated_at audit columns to every existing base table.
        /// Runs only on the 5.2.0.75 migration step.
        /// </summary>
        private static async Task AddAuditColumnsToAllTables()
        {
            // A listed table that does not exist makes its ALTER fail; the catch or the ignored
            // result lets the loop move to the next table. The two columns are checked separately,
            // so a table that already has created_at only gets updated_at.
            foreach (var tbl in _allTables)
            {
                try
                {
                    if (!await CheckMysqlCol("", tbl, "created_at"))
                    {
                        await PelbeVanDb.MySQLWorkAsync(
                            $"ALTER TABLE `{tbl}` ADD COLUMN `created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP;");
                    }
                    if (!await CheckMysqlCol("", tbl, "updated_at"))
                    {
                        await PelbeVanDb.MySQLWorkAsync(
                            $"ALTER TABLE `{tbl}` ADD COLUMN `updated_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP;");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Prefills created_at/updated_at from existing date columns.
        /// Only runs on the 5.2.0.75 migration step — one-time data preservation.
        /// </summary>
        private static async Task BackfillCreatedAtFromExistingDates()
        {
            // Group A: Invoice tables — combine Date + Time into one DATETIME.
            var invoiceTables = new[]
            {
                ("sales_items", "Date", "Time"), ("sales_items_temp", "Date", "Time"),
                ("orders", "Date", "Time"), ("estimate", "Date", "Time"),
            };
            // Date and Time are combined with TIMESTAMP, and an empty Time counts as midnight, so
            // a row with Time '' gets created_at at 00:00:00 of its Date. Both columns are set in
            // the same UPDATE, so ON UPDATE does not replace updated_at.
            foreach (var (tbl, dateCol, timeCol) in invoiceTables)
            {
                try
                {
                    await PelbeVanDb.MySQLWorkAsync(
                        $"UPDATE `{tbl}` SET `created_at` = TIMESTAMP(`{dateCol}`, COALESCE(NULLIF(`{timeCol}`,''), '00:00:00')), " +
                        $"`updated_at` = TIMESTAMP(`{dateCol}`, COALESCE(NULLIF(`{timeCol}`,''), '00:00:00')) " +
                        $"WHERE `{dateCol}` IS NOT NULL;");
                }
                catch { }
            }

            // Group B: DATE-only tables — direct date-to-datetime copy.
            var dateOnlyTables = new[]
            {
                ("acctransaction", "date"), ("agentac", "Date"), ("cheque_managemrnt", "date"),
                ("customerpoint", "date"), ("expence", "Date"),
                ("journal", "Date"), ("opening", "date"), ("poslog", "date"),
                ("purchaserequesition", "Date"), ("serviceadd", "date"),
                ("stocktransfer", "transferdate"),
                ("staff_attendance", "att_date"),
                ("accounts", "OpDate"), ("customer", "openingDate"), ("items", "dated"),
                ("staff_register", "joindate"), ("supplier", "OpeningDate"), ("batches", "mfg"),
            };
            // Rows whose source date is NULL keep the CURRENT_TIMESTAMP that was filled in when
            // the audit columns were added.
            foreach (var (tbl, dateCol) in dateOnlyTables)
            {
                try
                {
                    await PelbeVanDb.MySQLWorkAsync(
                        $"UPDATE `{tbl}` SET `created_at` = `{dateCol}`, `updated_at` = `{dateCol}` WHERE `{dateCol}` IS NOT NULL;");
                }
                catch { }
            }

            // Group C: Datetime columns — copy directly.
            var dtTables = new[]
            {
                ("complaints", "dated"), ("daily_closing", "closing_date"),
                ("goodsreceipt", "Date"), ("inventory", "Date"), ("lpo", "Date"),
                ("preproduction", "date"),
                ("centralsyncactivity", "sync_time"),
                ("sycdown", "time"),
                ("galnorio_inbox", "received_at"),
                ("attendance_logs", "punch_time"),
            };
            // Each table is tried on its own, so a missing table or column stops only its own
            // update.
            foreach (var (tbl, dtCol) in dtTables)
            {
                try
                {
                    await PelbeVanDb.MySQLWorkAsync(
                        $"UPDATE `{tbl}` SET `created_at` = `{dtCol}`, `updated_at` = `{dtCol}` WHERE `{dtCol}` IS NOT NULL;");
                }
                catch { }
            }

            // Group D: offers uses CreatedDate / UpdatedDate
            try
            {
                // The two statements must run in this order. Setting created_at alone lets ON
                // UPDATE CURRENT_TIMESTAMP move updated_at, and the second statement then writes
                // UpdatedDate over it.
                await PelbeVanDb.MySQLWorkAsync(
                    $"UPDATE `offers` SET `created_at` = `CreatedDate` WHERE `CreatedDate` IS NOT NULL;");
                await PelbeVanDb.MySQLWorkAsync(
                    $"UPDATE `offers` SET `updated_at` = `UpdatedDate` WHERE `UpdatedDate` IS NOT NULL;");
            }
            catch { }

            // Group E: userlog uses `time` for login timestamp (not a DATE)
            try
            {
                // Only created_at is set here, so ON UPDATE CURRENT_TIMESTAMP sets updated_at of
                // each changed row to the time of this update.
                await PelbeVanDb.MySQLWorkAsync(
                    $"UPDATE `userlog` SET `created_at` = `time` WHERE `time` IS NOT NULL;");
            }
            catch { }
        }

        /// <summary>
        /// Adds indexes on created_at for all functional tables.
        /// </summary>
        private static async Task AddCreatedAtIndexes()
        {
            var tables = new[]
            {
                "acctransaction", "sales_items", "sales_items_temp",
                "orders", "estimate",
                "expence", "journal",
                "goodsreceipt", "inventory", "lpo",
                "stocktransfer",
                "opening", "cheque_managemrnt", "customerpoint", "agentac",
            };
            foreach (var tbl in tables)
            {
                try
                {
                    // Index names follow the table name, for example idx_sales_items_created_at.
                    // The count check makes a rerun skip indexes that already exist.
                    var idxName = $"idx_{tbl}_created_at";
                    var cnt = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{tbl}' AND INDEX_NAME = '{idxName}'");
                    if (cnt == "0")
                    {
                        await PelbeVanDb.MySQLWorkAsync(
                            $"ALTER TABLE `{tbl}` ADD INDEX `{idxName}` (`created_at`);");
                    }
                }
                catch { }
            }
        }
        internal static string AddColumnIfMissing(string table, string column, string definition)
        {
            return $@"
SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{table}' AND COLUMN_NAME = '{column}');
SET @s := IF(@cnt = 0, 'ALTER TABLE `{table}` ADD COLUMN `{column}` {definition}', 'SELECT 1');
PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
        }
    }
}
