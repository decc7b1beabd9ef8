/*
 * Holds the fixed names and SQL for the transport module's storage: one long DDL string that
 * creates seventeen MySQL tables, the table, counter and tag names used elsewhere, and a vehicle
 * query that adds the linked item's name. CreateTablesSql is a batch of statements to execute, and
 * VehicleSelect stops after its FROM clause so filters can be appended. Tables refer to each other
 * only through plain columns such as vehicle_id, trip_no and settlement_no, with no foreign keys,
 * so the code that writes rows has to keep those links consistent. Unique keys allow one weighment
 * per trip_no and one toll row per (source, txn_ref), and keep permit numbers, tyre serials and
 * site names per customer distinct, so a repeated import or re-weigh must update the existing row
 * instead of inserting a new one.
 */
using Newtonsoft.Json;

namespace ZendeRix.cs
{
    /// <summary>
    /// Transport / Contractor module — vehicles, trips carrying customer material and charges,
    /// owner settlements for hired vehicles, vehicle documents, weighments, permits, hire contracts,
    /// tolls, service plans, job cards, tyres, standing orders and project sites.
    ///
    /// • Vehicle = asset card; may carry a default service item (service_uid → items.UID).
    /// • Trip    = one truck, one load, billed to the customer and settled with the owner.
    /// </summary>
    public static partial class PelbeVanTransport
    {
        /// <summary>
        /// The vehicle primary key id is a varchar(45) with no AUTO_INCREMENT, so whatever inserts
        /// a vehicle must supply the key itself. The uq_tv_no key makes vehicle_no unique across
        /// the whole table rather than per outlet, so the same registration cannot be entered twice
        /// even under different outlet_id values. This constant feeds both the DDL and
        /// VehicleSelect, so renaming it changes the created table and the query together.
        /// </summary>
        public const string VehicleTable = "transport_vehicle";
        /// <summary>
        /// Trips have an auto-increment id, but other tables point to a trip by its trip_no string:
        /// trip items, weighments, files and tolls all store trip_no and not id. uq_tt_no allows
        /// each trip_no once, and uq_tt_seq allows each (branch, seq_no) pair once, so two rows
        /// both left at the defaults branch '' and seq_no 0 fail on the second insert. Vehicle
        /// fields such as vehicle_no, ownership, owner_supplier_id, driver and the billing and
        /// owner terms are repeated on the trip row, so editing the vehicle card later leaves them
        /// unchanged on trips already stored.
        /// </summary>
        public const string TripTable = "transport_trip";
        /// <summary>
        /// Item lines belong to a trip through the trip_no string and carry their own line_no.
        /// There is no foreign key, so deleting a trip or changing its trip_no leaves these rows in
        /// place unless the same code also handles them. line_type defaults to 'Carry' when an
        /// insert leaves it out.
        /// </summary>
        public const string TripItemTable = "transport_trip_item";
        /// <summary>
        /// A fixed key string that does not appear in this file's SQL. Renaming it changes only the
        /// value that callers pass and leaves the schema untouched.
        /// </summary>
        public const string SettingsMode = "TransportSettings";
        /// <summary>
        /// A counter key kept apart from the TripCode prefix. Like SettingsMode, it is a plain
        /// string outside the DDL, so changing it makes callers use a different key and no longer
        /// the one they used before.
        /// </summary>
        public const string TripCounter = "transporttrip";
        /// <summary>
        /// A trip number built on this prefix must fit every column that stores it. trip_no is
        /// varchar(45) in the trip, trip item and weighment tables, but only 30 characters wide in
        /// transport_file.trip_no, transport_toll.trip_no and the trip's own linked_trip. A number
        /// longer than 30 characters therefore fits the trip row but not those three columns.
        /// </summary>
        public const string TripCode = "TRP";                  // trip-sheet number prefix
        /// <summary>
        /// These three lowercase tags do not appear in the DDL. The trip item table's line_type
        /// uses its own value, 'Carry', by default, so these tags and that column hold separate
        /// sets of values.
        /// </summary>
        public const string KindFreight = "freight";
        public const string KindCharge = "charge";
        public const string KindMaterial = "material";

        /// <summary>
        /// A private tolerance of one hundred-thousandth. Quantities, rates and amounts in these
        /// tables are double columns, where arithmetic drifts: 0.1 + 0.2 gives 0.30000000000000004,
        /// which is about 4e-17 away from 0.3 and far below this value. A real difference of 0.01
        /// is a thousand times larger than it.
        /// </summary>
        private const double Eps = 0.00001;

        /// <summary>
        /// Seventeen CREATE TABLE IF NOT EXISTS statements joined into one string, each ending in
        /// '; ', so the string must be run as a multi-statement batch. IF NOT EXISTS skips any
        /// table that already exists, so running the batch again raises no error for those tables,
        /// but a column added here is never applied to a table that already exists. outlet_id
        /// defaults to 1 on trips, trip items, settlements, settlement lines, weighments and
        /// permits, and to 0 on the other eleven tables. An insert that leaves it out therefore
        /// gets a different outlet depending on the table.
        /// </summary>
        public const string CreateTablesSql =
            "CREATE TABLE IF NOT EXISTS `" + VehicleTable + "` (" +
            "  `id` varchar(45) NOT NULL," +
            "  `vehicle_no` varchar(30) NOT NULL," +
            "  `vehicle_type` varchar(40) NOT NULL DEFAULT ''," +
            "  `ownership` varchar(10) NOT NULL DEFAULT 'Own'," +                        // Own / Hired
            "  `owner_supplier_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `owner_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `driver_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `driver_name` varchar(100) NOT NULL DEFAULT ''," +
            "  `capacity` double NOT NULL DEFAULT 0," +
            "  `capacity_unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `opening_odo` double NOT NULL DEFAULT 0," +
            // ── Default service ──
            "  `service_uid` varchar(45) NOT NULL DEFAULT ''," +                         // items.UID
            "  `billing_basis` varchar(12) NOT NULL DEFAULT 'Trip'," +
            "  `billing_unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `default_rate` double NOT NULL DEFAULT 0," +
            "  `min_qty` double NOT NULL DEFAULT 0," +
            "  `min_amount` double NOT NULL DEFAULT 0," +
            // ── Owner settlement terms ──
            "  `owner_basis` varchar(12) NOT NULL DEFAULT 'Trip'," +
            "  `owner_unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `owner_rate` double NOT NULL DEFAULT 0," +
            "  `owner_min_qty` double NOT NULL DEFAULT 0," +
            "  `owner_min_amount` double NOT NULL DEFAULT 0," +
            "  `cost_centre_id` varchar(45) NOT NULL DEFAULT ''," +
            // ── Weighbridge tare (unladen kg) ──
            "  `stored_tare_kg` double NOT NULL DEFAULT 0," +
            "  `tare_date` date NULL," +
            "  `status` varchar(20) NOT NULL DEFAULT 'Active'," +
            "  `notes` varchar(500) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `uq_tv_no` (`vehicle_no`)," +
            "  KEY `ix_tv_owner` (`owner_supplier_id`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            "CREATE TABLE IF NOT EXISTS `" + TripTable + "` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `trip_no` varchar(45) NOT NULL," +
            "  `branch` varchar(20) NOT NULL DEFAULT ''," +
            "  `seq_no` int NOT NULL DEFAULT 0," +
            "  `trip_date` date NOT NULL," +
            "  `status` varchar(20) NOT NULL DEFAULT 'Open'," +
            // ── Load ──
            "  `customer_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `customer_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `project_site` varchar(150) NOT NULL DEFAULT ''," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `ownership` varchar(10) NOT NULL DEFAULT 'Own'," +
            "  `owner_supplier_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `driver_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `driver_name` varchar(100) NOT NULL DEFAULT ''," +
            "  `loading_location` varchar(200) NOT NULL DEFAULT ''," +
            "  `unloading_location` varchar(200) NOT NULL DEFAULT ''," +
            // ── E-way bill / permits ──
            "  `origin_country` varchar(60) NOT NULL DEFAULT ''," +
            "  `dest_country` varchar(60) NOT NULL DEFAULT ''," +
            "  `ewb_no` varchar(20) NOT NULL DEFAULT ''," +
            "  `ewb_date` datetime NULL," +
            "  `ewb_vehicle` varchar(30) NOT NULL DEFAULT ''," +
            "  `bayan_no` varchar(40) NOT NULL DEFAULT ''," +
            "  `permit_no` varchar(60) NOT NULL DEFAULT ''," +
            // ── Delivery & POD ──
            "  `pod_received` tinyint NOT NULL DEFAULT 0," +
            "  `pod_date` datetime NULL," +
            "  `pod_by` varchar(100) NOT NULL DEFAULT ''," +
            "  `pod_file` varchar(300) NOT NULL DEFAULT ''," +
            "  `unloaded_qty` double NOT NULL DEFAULT 0," +
            // ── Contract / idle / breakdown ──
            "  `site_arrival` datetime NULL," +
            "  `site_departure` datetime NULL," +
            "  `charges_amount` double NOT NULL DEFAULT 0," +
            "  `contract_id` int NOT NULL DEFAULT 0," +
            "  `hmr_start` double NOT NULL DEFAULT 0," +
            "  `hmr_end` double NOT NULL DEFAULT 0," +
            "  `idle_hours` double NOT NULL DEFAULT 0," +
            "  `breakdown_hours` double NOT NULL DEFAULT 0," +
            "  `client_diesel_l` double NOT NULL DEFAULT 0," +
            "  `empty_distance` double NOT NULL DEFAULT 0," +
            "  `linked_trip` varchar(30) NOT NULL DEFAULT ''," +
            "  `order_no` varchar(20) NOT NULL DEFAULT ''," +
            // basis odo/hmr/Days
            "  `start_odo` double NOT NULL DEFAULT 0," +
            "  `end_odo` double NOT NULL DEFAULT 0," +
            "  `start_time` datetime NULL," +
            "  `end_time` datetime NULL," +
            "  `working_hours` double NOT NULL DEFAULT 0," +
            "  `hours_manual` tinyint NOT NULL DEFAULT 0," +
            // multi-load
            "  `loads` double NOT NULL DEFAULT 1," +
            "  `total_weight_kg` double NOT NULL DEFAULT 0," +
            "  `total_volume_m3` double NOT NULL DEFAULT 0," +
            // freight mode
            "  `freight_mode` varchar(10) NOT NULL DEFAULT 'Separate'," +
            "  `load_location_id` varchar(20) NOT NULL DEFAULT ''," +
            "  `load_location_name` varchar(60) NOT NULL DEFAULT ''," +
            // ── Customer service line ──
            "  `service_uid` varchar(45) NOT NULL DEFAULT ''," +
            "  `service_name` varchar(200) NOT NULL DEFAULT ''," +
            "  `billing_basis` varchar(12) NOT NULL DEFAULT 'Trip'," +
            "  `billing_unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `bill_qty` double NOT NULL DEFAULT 0," +
            "  `bill_qty_manual` tinyint NOT NULL DEFAULT 0," +
            "  `rate` double NOT NULL DEFAULT 0," +
            "  `tax_pct` double NOT NULL DEFAULT 0," +
            "  `tax_inclusive` tinyint NOT NULL DEFAULT 0," +
            "  `rate_card_id` int NOT NULL DEFAULT 0," +                                 // transport_rate_card.id
            "  `min_qty` double NOT NULL DEFAULT 0," +
            "  `min_amount` double NOT NULL DEFAULT 0," +
            "  `measured_qty` double NOT NULL DEFAULT 0," +
            "  `amount` double NOT NULL DEFAULT 0," +
            "  `material_amount` double NOT NULL DEFAULT 0," +
            // ── Owner settlement line ──
            "  `owner_basis` varchar(12) NOT NULL DEFAULT 'Trip'," +
            "  `owner_unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `owner_qty` double NOT NULL DEFAULT 0," +
            "  `owner_qty_manual` tinyint NOT NULL DEFAULT 0," +
            "  `owner_rate` double NOT NULL DEFAULT 0," +
            "  `owner_min_qty` double NOT NULL DEFAULT 0," +
            "  `owner_min_amount` double NOT NULL DEFAULT 0," +
            "  `owner_measured_qty` double NOT NULL DEFAULT 0," +
            "  `owner_amount` double NOT NULL DEFAULT 0," +
            // ── Stock movement ──
            "  `stock_moved` tinyint NOT NULL DEFAULT 0," +
            "  `stock_doc` varchar(60) NOT NULL DEFAULT ''," +
            "  `delivered_location_id` varchar(20) NOT NULL DEFAULT ''," +
            "  `stock_moves` int NOT NULL DEFAULT 0," +
            // ── Links ──
            "  `billed_invoice` varchar(45) NOT NULL DEFAULT ''," +
            "  `billed_amount` double NOT NULL DEFAULT 0," +
            "  `settlement_no` varchar(45) NOT NULL DEFAULT ''," +
            "  `cancel_reason` varchar(255) NOT NULL DEFAULT ''," +
            "  `notes` varchar(600) NOT NULL DEFAULT ''," +
            "  `user_name` varchar(80) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 1," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `idx_transport_trip_outlet` (`outlet_id`, `trip_date`)," +
            "  UNIQUE KEY `uq_tt_no` (`trip_no`)," +
            "  UNIQUE KEY `uq_tt_seq` (`branch`, `seq_no`)," +
            "  KEY `ix_tt_date` (`trip_date`)," +
            "  KEY `ix_tt_vehicle` (`vehicle_id`, `trip_date`)," +
            "  KEY `ix_tt_customer` (`customer_id`, `trip_date`)," +
            "  KEY `ix_tt_driver` (`driver_id`, `trip_date`)," +
            "  KEY `ix_tt_status` (`status`, `trip_date`)," +
            "  KEY `ix_tt_billed` (`billed_invoice`)," +
            "  KEY `ix_tt_settlement` (`settlement_no`)," +
            "  KEY `ix_tt_owner` (`owner_supplier_id`, `trip_date`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            "CREATE TABLE IF NOT EXISTS `" + TripItemTable + "` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `trip_no` varchar(45) NOT NULL," +
            "  `line_no` int NOT NULL DEFAULT 0," +
            "  `line_type` varchar(10) NOT NULL DEFAULT 'Carry'," +
            "  `item_uid` varchar(45) NOT NULL DEFAULT ''," +
            "  `item_name` varchar(200) NOT NULL DEFAULT ''," +
            "  `unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `qty` double NOT NULL DEFAULT 0," +
            "  `rate` double NOT NULL DEFAULT 0," +
            "  `rate_inclusive` tinyint NOT NULL DEFAULT 0," +
            "  `tax_pct` double NOT NULL DEFAULT 0," +
            "  `weight_kg` double NOT NULL DEFAULT 0," +
            "  `volume_m3` double NOT NULL DEFAULT 0," +
            "  `bill_qty` double NOT NULL DEFAULT 0," +
            "  `bill_qty_manual` tinyint NOT NULL DEFAULT 0," +
            "  `notes` varchar(200) NOT NULL DEFAULT ''," +
            "  `outlet_id` int NOT NULL DEFAULT 1," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `idx_transport_trip_item_outlet` (`outlet_id`)," +
            "  KEY `ix_tti_trip` (`trip_no`)," +
            "  KEY `ix_tti_item` (`item_uid`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            "CREATE TABLE IF NOT EXISTS `transport_owner_settlement` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `settlement_no` varchar(45) NOT NULL," +
            "  `branch` varchar(20) NOT NULL DEFAULT ''," +
            "  `seq_no` int NOT NULL DEFAULT 0," +
            "  `settle_date` date NOT NULL," +
            "  `owner_supplier_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `owner_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `period_from` date NULL," +
            "  `period_to` date NULL," +
            "  `gross_amount` double NOT NULL DEFAULT 0," +
            "  `deduction_amount` double NOT NULL DEFAULT 0," +
            "  `net_amount` double NOT NULL DEFAULT 0," +
            "  `owner_gst` varchar(10) NOT NULL DEFAULT ''," +
            "  `gst_pct` double NOT NULL DEFAULT 0," +
            "  `gst_taxable` double NOT NULL DEFAULT 0," +
            "  `igst` double NOT NULL DEFAULT 0," +
            "  `cgst` double NOT NULL DEFAULT 0," +
            "  `sgst` double NOT NULL DEFAULT 0," +
            "  `tds_pct` double NOT NULL DEFAULT 0," +
            "  `tds_base` double NOT NULL DEFAULT 0," +
            "  `tds_amount` double NOT NULL DEFAULT 0," +
            "  `tds_note` varchar(200) NOT NULL DEFAULT ''," +
            "  `tds_pan` varchar(10) NOT NULL DEFAULT ''," +
            "  `jvno` varchar(45) NOT NULL DEFAULT ''," +
            "  `status` varchar(20) NOT NULL DEFAULT 'Posted'," +
            "  `cancel_reason` varchar(255) NOT NULL DEFAULT ''," +
            "  `notes` varchar(500) NOT NULL DEFAULT ''," +
            "  `user_name` varchar(80) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 1," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `idx_transport_owner_settlement_outlet` (`outlet_id`, `settle_date`)," +
            "  UNIQUE KEY `uq_tos_no` (`settlement_no`)," +
            "  UNIQUE KEY `uq_tos_seq` (`branch`, `seq_no`)," +
            "  KEY `ix_tos_owner` (`owner_supplier_id`, `settle_date`)," +
            "  KEY `ix_tos_jv` (`jvno`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── Settlement lines ──
            "CREATE TABLE IF NOT EXISTS `transport_owner_settlement_line` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `settlement_no` varchar(45) NOT NULL," +
            "  `line_type` varchar(12) NOT NULL DEFAULT 'Trip'," +
            "  `ref_no` varchar(45) NOT NULL DEFAULT ''," +
            "  `ref_date` date NULL," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `basis` varchar(12) NOT NULL DEFAULT ''," +
            "  `unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `qty` double NOT NULL DEFAULT 0," +
            "  `rate` double NOT NULL DEFAULT 0," +
            "  `amount` double NOT NULL DEFAULT 0," +
            "  `ledger_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `description` varchar(200) NOT NULL DEFAULT ''," +
            "  `outlet_id` int NOT NULL DEFAULT 1," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `idx_transport_owner_settlement_line_outlet` (`outlet_id`)," +
            "  KEY `ix_tosl_no` (`settlement_no`)," +
            "  KEY `ix_tosl_ref` (`ref_no`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── Vehicle documents & permits ──
            "CREATE TABLE IF NOT EXISTS `transport_document` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `doc_type` varchar(40) NOT NULL DEFAULT ''," +
            "  `doc_name` varchar(80) NOT NULL DEFAULT ''," +
            "  `doc_no` varchar(80) NOT NULL DEFAULT ''," +
            "  `issue_date` date NULL," +
            "  `expiry_date` date NOT NULL," +
            "  `remind_days` int NOT NULL DEFAULT 30," +
            "  `cost` double NOT NULL DEFAULT 0," +
            "  `expid` varchar(45) NOT NULL DEFAULT ''," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `status` varchar(12) NOT NULL DEFAULT 'Active'," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_td_vehicle` (`vehicle_id`, `status`)," +
            "  KEY `ix_td_expiry` (`status`, `expiry_date`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            "CREATE TABLE IF NOT EXISTS `transport_rate_card` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `customer_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `customer_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `site` varchar(150) NOT NULL DEFAULT ''," +
            "  `from_place` varchar(200) NOT NULL DEFAULT ''," +
            "  `to_place` varchar(200) NOT NULL DEFAULT ''," +
            "  `vehicle_type` varchar(40) NOT NULL DEFAULT ''," +
            "  `material` varchar(200) NOT NULL DEFAULT ''," +
            "  `basis` varchar(12) NOT NULL DEFAULT 'Trip'," +
            "  `unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `rate` double NOT NULL DEFAULT 0," +
            "  `min_qty` double NOT NULL DEFAULT 0," +
            "  `min_amount` double NOT NULL DEFAULT 0," +
            "  `valid_from` date NOT NULL," +
            "  `valid_to` date NULL," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `active` tinyint NOT NULL DEFAULT 1," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_trc_customer` (`customer_id`, `active`, `valid_from`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── Weighbridge: one slip per trip ──
            "CREATE TABLE IF NOT EXISTS `transport_weighment` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `trip_no` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `gross_kg` double NOT NULL DEFAULT 0," +
            "  `tare_kg` double NOT NULL DEFAULT 0," +
            "  `net_kg` double NOT NULL DEFAULT 0," +
            "  `gross_at` datetime NULL," +
            "  `tare_at` datetime NULL," +
            "  `gross_source` varchar(12) NOT NULL DEFAULT 'Scale'," +
            "  `tare_source` varchar(12) NOT NULL DEFAULT 'Scale'," +
            "  `manual_reason` varchar(200) NOT NULL DEFAULT ''," +
            "  `gross_photo` varchar(300) NOT NULL DEFAULT ''," +
            "  `tare_photo` varchar(300) NOT NULL DEFAULT ''," +
            "  `slip_no` varchar(45) NOT NULL DEFAULT ''," +
            "  `operator` varchar(80) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 1," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `uq_tw_trip` (`trip_no`)," +
            "  KEY `idx_transport_weighment_outlet` (`outlet_id`, `gross_at`)," +
            "  KEY `ix_tw_vehicle` (`vehicle_id`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── Quarry permit — royalty / DMF ──
            "CREATE TABLE IF NOT EXISTS `transport_permit` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `permit_no` varchar(60) NOT NULL," +
            "  `permit_type` varchar(40) NOT NULL DEFAULT ''," +
            "  `source` varchar(150) NOT NULL DEFAULT ''," +
            "  `material` varchar(200) NOT NULL DEFAULT ''," +
            "  `unit` varchar(20) NOT NULL DEFAULT 'MT'," +
            "  `qty_allowed` double NOT NULL DEFAULT 0," +
            "  `valid_from` date NOT NULL," +
            "  `valid_to` date NULL," +
            "  `royalty_rate` double NOT NULL DEFAULT 0," +
            "  `dmf_pct` double NOT NULL DEFAULT 0," +
            "  `jvno` varchar(45) NOT NULL DEFAULT ''," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `status` varchar(12) NOT NULL DEFAULT 'Active'," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 1," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `uq_tp_no` (`permit_no`)," +
            "  KEY `idx_transport_permit_outlet` (`outlet_id`, `valid_from`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── Hire contract ──
            "CREATE TABLE IF NOT EXISTS `transport_hire_contract` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `customer_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `customer_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `site` varchar(150) NOT NULL DEFAULT ''," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `valid_from` date NOT NULL," +
            "  `valid_to` date NULL," +
            "  `rate_basis` varchar(10) NOT NULL DEFAULT 'Hour'," +
            "  `rate` double NOT NULL DEFAULT 0," +
            "  `operated` tinyint NOT NULL DEFAULT 1," +
            "  `diesel_by_client` tinyint NOT NULL DEFAULT 0," +
            "  `day_hours` double NOT NULL DEFAULT 8," +
            "  `min_hours_day` double NOT NULL DEFAULT 0," +
            "  `guaranteed_qty` double NOT NULL DEFAULT 0," +
            "  `ot_rate` double NOT NULL DEFAULT 0," +
            "  `idle_rate` double NOT NULL DEFAULT 0," +
            "  `breakdown_days` double NOT NULL DEFAULT 0," +
            "  `mob_amount` double NOT NULL DEFAULT 0," +
            "  `demob_amount` double NOT NULL DEFAULT 0," +
            "  `mob_invoice` varchar(45) NOT NULL DEFAULT ''," +
            "  `demob_invoice` varchar(45) NOT NULL DEFAULT ''," +
            "  `status` varchar(10) NOT NULL DEFAULT 'Active'," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_thc_customer` (`customer_id`, `status`)," +
            "  KEY `ix_thc_vehicle` (`vehicle_id`, `valid_from`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── Scanned docs & photos per trip ──
            "CREATE TABLE IF NOT EXISTS `transport_file` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `trip_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `kind` varchar(20) NOT NULL DEFAULT ''," +
            "  `file_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `content_type` varchar(60) NOT NULL DEFAULT ''," +
            "  `size` int NOT NULL DEFAULT 0," +
            "  `content` mediumblob NULL," +
            "  `stored_file` varchar(200) NOT NULL DEFAULT ''," +
            "  `stored_on` varchar(64) NOT NULL DEFAULT ''," +
            "  `added_by` varchar(100) NOT NULL DEFAULT ''," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_tf_trip` (`trip_no`, `kind`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── FASTag / wallet statements ──
            "CREATE TABLE IF NOT EXISTS `transport_toll` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `kind` varchar(10) NOT NULL DEFAULT 'Toll'," +
            "  `source` varchar(20) NOT NULL DEFAULT ''," +
            "  `txn_ref` varchar(80) NOT NULL DEFAULT ''," +
            "  `txn_time` datetime NOT NULL," +
            "  `vehicle_text` varchar(40) NOT NULL DEFAULT ''," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `place` varchar(150) NOT NULL DEFAULT ''," +
            "  `amount` double NOT NULL DEFAULT 0," +
            "  `trip_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `driver_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `driver_name` varchar(100) NOT NULL DEFAULT ''," +
            "  `treatment` varchar(10) NOT NULL DEFAULT 'Company'," +
            "  `status` varchar(10) NOT NULL DEFAULT 'Open'," +
            "  `expid` varchar(45) NOT NULL DEFAULT ''," +
            "  `jvno` varchar(45) NOT NULL DEFAULT ''," +
            "  `flag` varchar(200) NOT NULL DEFAULT ''," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `uq_tt_ref` (`source`, `txn_ref`)," +
            "  KEY `ix_tt_time` (`txn_time`)," +
            "  KEY `ix_tt_vehicle` (`vehicle_id`, `txn_time`)," +
            "  KEY `idx_transport_toll_outlet` (`outlet_id`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── Preventive service plans & job cards ──
            "CREATE TABLE IF NOT EXISTS `transport_service_plan` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `task` varchar(100) NOT NULL DEFAULT ''," +
            "  `every_km` double NOT NULL DEFAULT 0," +
            "  `every_hours` double NOT NULL DEFAULT 0," +
            "  `every_days` int NOT NULL DEFAULT 0," +
            "  `last_date` date NULL," +
            "  `last_odo` double NOT NULL DEFAULT 0," +
            "  `last_hmr` double NOT NULL DEFAULT 0," +
            "  `active` tinyint NOT NULL DEFAULT 1," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_tsp_vehicle` (`vehicle_id`, `active`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            "CREATE TABLE IF NOT EXISTS `transport_job` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `date_in` datetime NOT NULL," +
            "  `date_out` datetime NULL," +
            "  `odo` double NOT NULL DEFAULT 0," +
            "  `hmr` double NOT NULL DEFAULT 0," +
            "  `complaint` varchar(300) NOT NULL DEFAULT ''," +
            "  `work_done` varchar(600) NOT NULL DEFAULT ''," +
            "  `outside_amount` double NOT NULL DEFAULT 0," +
            "  `outside_paid_from` varchar(45) NOT NULL DEFAULT ''," +
            "  `outside_bill_no` varchar(45) NOT NULL DEFAULT ''," +
            "  `parts_amount` double NOT NULL DEFAULT 0," +
            "  `parts_expid` varchar(45) NOT NULL DEFAULT ''," +
            "  `outside_expid` varchar(45) NOT NULL DEFAULT ''," +
            "  `status` varchar(10) NOT NULL DEFAULT 'Open'," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_tj_vehicle` (`vehicle_id`, `date_in`)," +
            "  KEY `idx_transport_job_outlet` (`outlet_id`, `date_in`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── Tyres ──
            "CREATE TABLE IF NOT EXISTS `transport_tyre` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `serial_no` varchar(60) NOT NULL," +
            "  `brand` varchar(60) NOT NULL DEFAULT ''," +
            "  `size` varchar(40) NOT NULL DEFAULT ''," +
            "  `cost` double NOT NULL DEFAULT 0," +
            "  `retread_cost` double NOT NULL DEFAULT 0," +
            "  `bought_date` date NOT NULL," +
            "  `status` varchar(10) NOT NULL DEFAULT 'Store'," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `position` varchar(20) NOT NULL DEFAULT ''," +
            "  `fitted_odo` double NOT NULL DEFAULT 0," +
            "  `run_before` double NOT NULL DEFAULT 0," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `uq_tty_serial` (`serial_no`)," +
            "  KEY `ix_tty_vehicle` (`vehicle_id`, `status`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // ── Standing duty orders ──
            "CREATE TABLE IF NOT EXISTS `transport_order` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `customer_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `customer_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `site` varchar(150) NOT NULL DEFAULT ''," +
            "  `from_place` varchar(200) NOT NULL DEFAULT ''," +
            "  `to_place` varchar(200) NOT NULL DEFAULT ''," +
            "  `material_uid` varchar(45) NOT NULL DEFAULT ''," +
            "  `material_name` varchar(200) NOT NULL DEFAULT ''," +
            "  `qty` double NOT NULL DEFAULT 0," +
            "  `unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `loads_per_day` double NOT NULL DEFAULT 0," +
            "  `start_date` date NOT NULL," +
            "  `end_date` date NULL," +
            "  `weekdays` varchar(7) NOT NULL DEFAULT '1111110'," +
            "  `status` varchar(10) NOT NULL DEFAULT 'Active'," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_to_customer` (`customer_id`, `status`)," +
            "  KEY `idx_transport_order_outlet` (`outlet_id`, `status`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +

            // Project sites
            "CREATE TABLE IF NOT EXISTS `transport_site` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `customer_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `customer_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `name` varchar(150) NOT NULL DEFAULT ''," +
            "  `address` varchar(300) NOT NULL DEFAULT ''," +
            "  `contact` varchar(100) NOT NULL DEFAULT ''," +
            "  `phone` varchar(30) NOT NULL DEFAULT ''," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `status` varchar(10) NOT NULL DEFAULT 'Active'," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `ux_ts_customer_name` (`customer_id`, `name`)," +
            "  KEY `ix_ts_status` (`status`, `name`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

        /// <summary>
        /// Selects every vehicle column plus a service_name found in items where UID equals the
        /// vehicle's service_uid. The correlated subquery uses LIMIT 1 because MySQL rejects a
        /// scalar subquery that returns more than one row. COALESCE turns the NULL from a missing
        /// item into '', so a vehicle whose service_uid matches no item still appears, with an
        /// empty service_name. The string ends with the alias v and a trailing space, so callers
        /// can append WHERE or ORDER BY clauses on v. columns directly.
        /// </summary>
        private const string VehicleSelect =
            "SELECT v.*, " +
            "COALESCE((SELECT i.`Name` FROM `items` i WHERE i.`UID` = v.`service_uid` LIMIT 1), '') AS service_name " +
            "FROM `" + VehicleTable + "` v ";
    }
}
