/*
 * Supplies the Central Dashboard with date ranges for each reporting period, per-branch sales
 * figures, remembered branch logins and a single-call login check. FetchAsync turns a period into
 * a range with GetRange, probes the branch with a short connect timeout, then runs six aggregate
 * queries at once and writes the results and a status onto the BranchOverview it was given. The
 * remembered-login methods resolve the central connection, create the pelbevan_pref table on first
 * use, and read or write one JSON row keyed by the parent and child branch ids. TrySsoAsync checks
 * a username and password against a branch's login table and returns the connection string and
 * user details on success.
 */
using ZendeRix.Models;
using ZendeRix.Models.CentralDashboard;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace ZendeRix.cs
{
	/// <summary>
	/// Backing helpers for the Central Dashboard: per-branch SQL fetch,
	/// SSO login attempt, and Date-range math.
	/// </summary>
	public static class CentralDashboardHelper
	{
		// ============================================================
		// Period → Date range
		// ============================================================
		public static (DateTime start, DateTime end) GetRange(DashboardPeriod period, DateTime now)
		{
			DateTime today = now.Date;
			switch (period)
			{
				case DashboardPeriod.Today:
					return (today, today);

				case DashboardPeriod.Yesterday:
					DateTime y = today.AddDays(-1);
					return (y, y);

				case DashboardPeriod.ThisWeek:
					// Weeks start on Monday.
					int dot = ((int)today.DayOfWeek - 1 + 7) % 7;
					DateTime start = today.AddDays(-dot);
					return (start, today);

				case DashboardPeriod.LastWeek:
					int dotL = ((int)today.DayOfWeek - 1 + 7) % 7;
					DateTime startL = today.AddDays(-dotL);
					// Last week runs from the Monday seven days before this week's Monday to the
					// Sunday just before it, so it is always a full seven days.
					return (startL.AddDays(-7), startL.AddDays(-1));

				case DashboardPeriod.ThisMonth:
					return (new DateTime(today.Year, today.Month, 1), today);

				case DashboardPeriod.LastMonth:
					DateTime firstThis = new DateTime(today.Year, today.Month, 1);
					// For any day in March this gives the first of February through the day before
					// the first of March, which is the last day of February in either kind of
					// year.
					return (firstThis.AddMonths(-1), firstThis.AddDays(-1));

				case DashboardPeriod.Last6Months:
					// AddMonths clamps to the last valid day, so the 31st of a month with no
					// matching day six months earlier starts on that earlier month's last day.
					return (today.AddMonths(-6), today);

				case DashboardPeriod.ThisYear:
					return (new DateTime(today.Year, 1, 1), today);

				case DashboardPeriod.AllData:
					// Far enough back to cover everything realistically; end = today.
					return (new DateTime(2000, 1, 1), today);

				default:
					// Any period with no case of its own falls back to today only.
					return (today, today);
			}
		}

		/// <summary>
		/// Gives display text for each period; values with no entry of their own show their enum
		/// name.
		/// </summary>
		public static string PeriodLabel(DashboardPeriod period) => period switch
		{
			DashboardPeriod.Today => "Today",
			DashboardPeriod.Yesterday => "Yesterday",
			DashboardPeriod.ThisWeek => "This Week",
			DashboardPeriod.LastWeek => "Last Week",
			DashboardPeriod.ThisMonth => "This Month",
			DashboardPeriod.LastMonth => "Last Month",
			DashboardPeriod.Last6Months => "Last 6 Months",
			DashboardPeriod.ThisYear => "This Year",
			DashboardPeriod.AllData => "All Time",
			_ => period.ToString()
		};

		// ============================================================
		// Branch fetch
		// ============================================================

		/// <summary>
		/// Build a fast-fail connection string for the dashboard. Forces a tight
		/// connect timeout (5s) so a single bad IP doesn't stall the whole
		/// branch refresh. The user's saved timeout is preserved if it's
		/// already shorter than 5s.
		/// </summary>
		private static string BuildFastConnectionString(MySqlSettings db)
		{
			var fast = db.ShallowCopy();
			// Zero or negative counts as unset and is forced to 5, like any value above 5; a saved
			// timeout of 3 stays 3.
			if (fast.ConnectTimeout <= 0 || fast.ConnectTimeout > 5)
			{
				fast.ConnectTimeout = 5;
			}
			return PelbeVanSettingsHelper.makeConnectionString(fast);
		}

		/// <summary>
		/// Writes status and figures onto overview as it goes: Loading first, then AuthFailed or
		/// Offline with LastError on a failure, or Online once every total is set; on cancellation
		/// after the probe the exception reaches the caller and the status stays Loading.
		/// </summary>
		public static async Task FetchAsync(
			BranchOverview overview, DashboardPeriod period, CancellationToken ct)
		{
			overview.Status = BranchStatus.Loading;
			overview.LastError = "";

			// Per-branch connect cap, shared by the probe and all aggregate queries.
			string conn;
			try
			{
				// A failure building the connection string ends the fetch early and is shown as
				// Offline.
				conn = BuildFastConnectionString(overview.Source);
			}
			catch (Exception ex)
			{
				overview.Status = BranchStatus.Offline;
				overview.LastError = ex.Message;
				return;
			}

			// Probe — distinguishes offline from auth-failed before kicking off
			// the heavier aggregate queries.
			try
			{
				using (var ping = new MySqlConnection(conn))
				{
					await ping.OpenAsync(ct);
					using (var cmd = new MySqlCommand("SELECT 1", ping))
					{
						await cmd.ExecuteScalarAsync(ct);
					}
				}
			}
			catch (MySqlException mex) when (mex.Number == 1045 || mex.Number == 1044)
			{
				overview.Status = BranchStatus.AuthFailed;
				overview.LastError = mex.Message;
				return;
			}
			catch (Exception ex)
			{
				overview.Status = BranchStatus.Offline;
				overview.LastError = ex.Message;
				return;
			}

			ct.ThrowIfCancellationRequested();

			// Date for queries — pre-formatted as ISO yyyy-MM-dd.
			(DateTime start, DateTime end) = GetRange(period, DateTime.Now);
			string sd = start.ToString("yyyy-MM-dd");
			string ed = end.ToString("yyyy-MM-dd");
			// Both dates are pre-formatted into the same clause, so all six queries cover exactly
			// the same range.
			string dateWhere = $"(`Date` BETWEEN '{sd}' AND '{ed}')";

			// Net sales leave out disabled bills and the Return and PayLater invoice types, which
			// are summed separately below; COALESCE turns an empty range into 0 rather than NULL.
			string sqlSum = $"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` " +
								$"WHERE `BillStatus` != 'Disable' " +
								$"AND `invoicetype` NOT IN ('Return','PayLater') " +
								$"AND {dateWhere};";
			// The inner query makes one group per invoice type and invoice number, and the outer
			// COUNT counts those groups, so it counts invoices rather than line rows: three lines
			// on invoice 10 and two on invoice 11 give 2.
			string sqlCount = $"SELECT COUNT(*) FROM ( SELECT COUNT(`InvoiceNo`) AS 'CNT' FROM `sales_items` " +
								$"WHERE `BillStatus` != 'Disable' " +
								$"AND `invoicetype` NOT IN ('Return','PayLater') " +
								$"AND {dateWhere} GROUP BY `invoicetype`, `InvoiceNo`) t ;";
			string sqlReturn = $"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` " +
								$"WHERE `BillStatus` != 'Disable' " +
								$"AND `invoicetype` = 'Return' " +
								$"AND {dateWhere};";

			// ---- New metrics ----
			// Cancelled — the "Disable" filter's inverse, so it is transparent
			// about what's being ignored instead of hiding the amount.
			// PayLater — sits in sales_items under invoicetype='PayLater'; queried
			// separately for display.
			// Orders — `orders` is a separate table, so its own sum (no invoicetype filter).
			string sqlCancelled = $"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` " +
								  $"WHERE `BillStatus` = 'Disable' " +
								  $"AND {dateWhere};";
			string sqlPayLater = $"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` " +
								  $"WHERE `BillStatus` != 'Disable' " +
								  $"AND `invoicetype` = 'PayLater' " +
								  $"AND {dateWhere};";
			string sqlOrders = $"SELECT COALESCE(SUM(`GTotal`),0) FROM `orders` " +
								$"WHERE `BillStatus` != 'Disable' " +
								$"AND {dateWhere};";

			try
			{
				// All six aggregates are independent — fire them together on
				// the same calling thread but await in parallel.
				var sumTask = PelbeVanDb.MySQLStringAsync(sqlSum, conn, false);
				var countTask = PelbeVanDb.MySQLStringAsync(sqlCount, conn, false);
				var returnTask = PelbeVanDb.MySQLStringAsync(sqlReturn, conn, false);
				var cancelledTask = PelbeVanDb.MySQLStringAsync(sqlCancelled, conn, false);
				var payLaterTask = PelbeVanDb.MySQLStringAsync(sqlPayLater, conn, false);
				var ordersTask = PelbeVanDb.MySQLStringAsync(sqlOrders, conn, false);
				// WhenAll fails if any query fails, and that exception lands in the general catch
				// below, so one failed query marks the whole branch Offline and no totals are
				// written.
				await Task.WhenAll(sumTask, countTask, returnTask, cancelledTask, payLaterTask, ordersTask);

				ct.ThrowIfCancellationRequested();

				// Reading Result here does not block, because WhenAll has already finished every
				// task.
				string sumRaw = sumTask.Result;
				string cntRaw = countTask.Result;
				string retRaw = returnTask.Result;
				string canRaw = cancelledTask.Result;
				string plRaw = payLaterTask.Result;
				string ordRaw = ordersTask.Result;

				// A count that won't parse leaves n at 0.
				_ = int.TryParse(cntRaw, out int n);

				overview.SalesTotal = ParseDoubleOrZero(sumRaw);
				overview.TxnCount = n;
				overview.ReturnTotal = ParseDoubleOrZero(retRaw);
				overview.CancelledTotal = ParseDoubleOrZero(canRaw);
				overview.PayLaterTotal = ParseDoubleOrZero(plRaw);
				overview.OrdersTotal = ParseDoubleOrZero(ordRaw);
				overview.Status = BranchStatus.Online;
			}
			catch (OperationCanceledException)
			{
				// Cancellation is rethrown so it is not reported as an Offline branch.
				throw;
			}
			catch (Exception ex)
			{
				overview.Status = BranchStatus.Offline;
				overview.LastError = ex.Message;
			}
		}

		// ============================================================
		// SSO password encryption
		// ============================================================

		/// <summary>
		/// Encrypts a branch password for storage.
		/// Uses <see cref="ZendeRixHelper.Encrypt(string,string)"/>.
		/// </summary>
		public static string EncryptBranchPassword(string plain)
		{
			// Empty input, a null result or any exception all yield "", so callers can't tell a
			// failed encryption from an empty password.
			if (string.IsNullOrEmpty(plain)) return "";
			try
			{
				return ZendeRixHelper.Encrypt(plain, "<branch-password-key>") ?? "";
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Follows the same rules as EncryptBranchPassword: empty input, a null result or any
		/// exception give "".
		/// </summary>
		public static string DecryptBranchPassword(string encrypted)
		{
			if (string.IsNullOrEmpty(encrypted)) return "";
			try
			{
				return ZendeRixHelper.Decrypt(encrypted, "") ?? "";
			}
			catch
			{
				return "";
			}
		}

		// ============================================================
		// Remember-me preference (stored in the pelbevan_pref table on the
		// CENTRAL DB, keyed by parent+child branch id). Single row per
		// memberships pair; the JSON body stored in the `moredetails` column
		// contains {"username": "...", "password": "..."}.
		// ============================================================

		private static string PrefMode(int parentId, int childId)
			=> $"branch_login_{parentId}_{childId}";

		private static string ResolveCentralConn()
		{
			// The runtime central connection string is used first, then PelbeVanDb.strProvider,
			// and "" if neither is set, which the callers treat as having no central database.
			string runtime = ZendeRix.Models.PelbevanPref._runtime?.CentralConnectionString ?? "";
			if (!string.IsNullOrEmpty(runtime)) return runtime;
			return PelbeVanDb.strProvider ?? "";
		}

		// Creates `pelbevan_pref` once per process if it doesn't already exist.
		private static bool _localPelbevanPrefEnsured;
		private static async Task EnsurePelbevanPrefTableAsync(string conn)
		{
			if (_localPelbevanPrefEnsured) return;
			if (string.IsNullOrEmpty(conn)) return;
			try
			{
				await PelbeVanDb.MySQLWorkAsync(
					"CREATE TABLE IF NOT EXISTS `pelbevan_pref` (" +
					"`id` INT NOT NULL AUTO_INCREMENT," +
					"`mode` VARCHAR(255) NOT NULL," +
					"`moredetails` LONGTEXT NULL," +
					"PRIMARY KEY (`id`)," +
					"KEY `idx_pelbevan_pref_mode` (`mode`)" +
					") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
					"", conn);
				_localPelbevanPrefEnsured = true;
			}
			catch (Exception ex)
			{
				// The failure is only logged, so the caller goes on and its own query reports the
				// problem.
				MessageBox2.GetService().Debug("EnsurePelbevanPrefTable failed: " + ex.Message, "");
			}
		}

		public static async Task<RememberedCreds> GetRememberedAsync(int parentId, int childId)
		{
			// Ids that are zero or negative, a missing connection, no stored row, bad JSON or any
			// error all return empty credentials, whose HasValue is false.
			if (parentId <= 0 || childId <= 0) return new RememberedCreds();
			string conn = ResolveCentralConn();
			if (string.IsNullOrEmpty(conn)) return new RememberedCreds();

			try
			{
				await EnsurePelbevanPrefTableAsync(conn);

				string mode = PrefMode(parentId, childId);
				string json = await PelbeVanDb.MySQLStringAsync(
					"SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='" + PelbeVanDb.MEs(mode) + "' LIMIT 1;",
					conn, false);
				// LIMIT 1 reads only the first matching row if more than one row has this mode.
				if (string.IsNullOrWhiteSpace(json)) return new RememberedCreds();

				var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
				if (obj == null) return new RememberedCreds();

				// A missing key leaves the out value null, which becomes "" below.
				obj.TryGetValue("username", out string u);
				obj.TryGetValue("password", out string p);
				return new RememberedCreds
				{
					Username = u ?? "",
					EncryptedPassword = p ?? ""
				};
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug("GetRememberedAsync failed: " + ex.Message, "");
				return new RememberedCreds();
			}
		}

		public static async Task<bool> SaveRememberedAsync(
			int parentId, int childId, string username, string encryptedPassword)
		{
			// Nothing is stored unless both ids are positive and both username and password are
			// non-empty; false is returned instead.
			if (parentId <= 0 || childId <= 0 || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(encryptedPassword))
				return false;
			string conn = ResolveCentralConn();
			if (string.IsNullOrEmpty(conn)) return false;

			try
			{
				await EnsurePelbevanPrefTableAsync(conn);

				string mode = PrefMode(parentId, childId);
				string json = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string>
				{
					["username"] = username,
					["password"] = encryptedPassword
				});

				string existingId = await PelbeVanDb.MySQLStringAsync(
					"SELECT `id` FROM `pelbevan_pref` WHERE `mode`='" + PelbeVanDb.MEs(mode) + "' LIMIT 1;",
					conn, false);

				string sql;
				// An existing row for this mode is updated in place and otherwise a row is
				// inserted, which keeps this method to one row per branch pair.
				if (!string.IsNullOrWhiteSpace(existingId) && int.TryParse(existingId, out int existingIdInt) && existingIdInt > 0)
				{
					sql =
						$"UPDATE `pelbevan_pref` SET `moredetails`='{PelbeVanDb.MEs(json)}' " +
						$"WHERE `id`={existingIdInt};";
				}
				else
				{
					sql =
						$"INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES (" +
						$"'{PelbeVanDb.MEs(mode)}','{PelbeVanDb.MEs(json)}');";
				}

				// Returns whatever MySQLWorkAsync reports for the write.
				return await PelbeVanDb.MySQLWorkAsync(sql, "", conn);
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug("SaveRememberedAsync failed: " + ex.Message, "");
				return false;
			}
		}

		public static async Task<bool> ForgetRememberedAsync(int parentId, int childId)
		{
			if (parentId <= 0 || childId <= 0) return false;
			string conn = ResolveCentralConn();
			if (string.IsNullOrEmpty(conn)) return false;

			try
			{
				await EnsurePelbevanPrefTableAsync(conn);

				string mode = PrefMode(parentId, childId);
				// Deletes every row with this mode, not just the first.
				return await PelbeVanDb.MySQLWorkAsync(
					$"DELETE FROM `pelbevan_pref` WHERE `mode`='{PelbeVanDb.MEs(mode)}';",
					"", conn);
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug("ForgetRememberedAsync failed: " + ex.Message, "");
				return false;
			}
		}

		/// <summary>
		/// Holds the password in its stored encrypted form; HasValue is true only when both fields
		/// are non-empty.
		/// </summary>
		public sealed class RememberedCreds
		{
			public string Username { get; init; } = "";
			public string EncryptedPassword { get; init; } = "";
			public bool HasValue =>
				!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(EncryptedPassword);
		}

		// ============================================================
		// SSO login — single-call login against the login table.
		// ============================================================

		public sealed class SsoResult
		{
			public bool Success { get; init; }
			public string ConnectionString { get; init; } = "";
			public string UserId { get; init; } = "";
			public string UserPower { get; init; } = "";
			/// <summary>
			/// Human-readable reason when Success is false. Empty on Success.
			/// </summary>
			public string Reason { get; init; } = "";
		}

		/// <summary>
		/// Any failure comes back as Success false with a Reason instead of an exception, and a
		/// success returns the normal connection string built from db, not the dashboard's
		/// short-timeout one.
		/// </summary>
		public static async Task<SsoResult> TrySsoAsync(
			MySqlSettings db, string username, string password)
		{
			if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
				return new SsoResult { Reason = "Missing credentials" };

			string conn = PelbeVanSettingsHelper.makeConnectionString(db);
			string esc = PelbeVanDb.MEs(username);

			// The `log_v` column distinguishes encrypted (v2) from plaintext rows.
			try
			{
				string colCheckSql =
					"SELECT COUNT(*) AS col_exists FROM INFORMATION_SCHEMA.COLUMNS " +
					"WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'login' AND COLUMN_NAME = 'log_v';";
				string colRes = await PelbeVanDb.MySQLStringAsync(colCheckSql, conn, false);

				string storedPwd;
				// Any result other than "0" takes the v2 path, which only looks at rows marked
				// 'v2' and decrypts the stored value before comparing.
				if (colRes != "0")
				{
					storedPwd = await PelbeVanDb.MySQLStringAsync(
						"SELECT `pwd` FROM `login` WHERE `username`='" + esc + "' AND `log_v` = 'v2';",
						conn, false);
					if (string.IsNullOrWhiteSpace(storedPwd))
						return new SsoResult { Reason = "User not found" };
					try { storedPwd = ZendeRixHelper.Decrypt(storedPwd, ""); }
					catch (Exception ex) { return new SsoResult { Reason = "Decrypt failed: " + ex.Message }; }
				}
				else
				{
					storedPwd = await PelbeVanDb.MySQLStringAsync(
						"SELECT `pwd` FROM `login` WHERE `username`='" + esc + "';",
						conn, false);
				}

				// The comparison is an exact ordinal match between the stored or decrypted value
				// and the typed password.
				if (string.IsNullOrWhiteSpace(storedPwd) || storedPwd != password)
					return new SsoResult { Reason = "Password mismatch" };

				// Permission level and id are read in two more queries, run only after the
				// password has matched.
				string adm = await PelbeVanDb.MySQLStringAsync(
					"SELECT `Au` FROM `login` WHERE `username`='" + esc + "';",
					conn, false);
				string uid = await PelbeVanDb.MySQLStringAsync(
					"SELECT `id` FROM `login` WHERE `username`='" + esc + "';",
					conn, false);

				return new SsoResult
				{
					Success = true,
					ConnectionString = conn,
					UserId = uid,
					UserPower = adm
				};
			}
			catch (Exception ex)
			{
				return new SsoResult { Reason = ex.Message };
			}
		}

		// ============================================================
		// Helpers
		// ============================================================
		internal static double ParseDoubleOrZero(string s)
			=> double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 0d;
	}
}
