/*
 * Starts, monitors and talks to a WhatsApp server, which runs either as a bundled local
 * executable, as a Baileys Windows service, or as a remote or shared HTTP endpoint.
 * StartWhatsAppLocalServer decides whether a server is already up by probing loopback ports 12301
 * and 12302. It then either launches the executable or asks the Windows service to start. Every
 * HTTP call goes through ApiCall or ApiCallBulk, which post JSON to _waAPIBase and write results
 * into the shared static view model _waVM. GetWAQrPrime and connectToSharedWa poll the server and
 * drive the QR and connection state shown in the UI, while OnStatusChanged applies pushed TCP
 * status updates on the UI thread.
 */
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
	public static class WhatsappHelper
	{
		/// <summary>
		/// Single view model shared by every method here; status text, QR data, retry counters and
		/// the loading and running flags all live on it.
		/// </summary>
		public static WhatsAppVM _waVM { get; set; } = new WhatsAppVM();

		/// <summary>
		/// Computed once by the static field initializer, so later changes to settings or purchase
		/// data do not change it. A purchased licence with a non-empty branch_id uses that id.
		/// Otherwise it joins the two system ids with a dash, for example "A1" and "B2" give
		/// "A1-B2".
		/// </summary>
		public static string _waSysId = PelbevanPref._runtime._pelbevanVersionFileData.isWhatsAppPurchased && !string.IsNullOrEmpty(PelbevanPref._runtime._pelbevanVersionFileData.branch_id)
			? PelbevanPref._runtime._pelbevanVersionFileData.branch_id
			: SettingsModel._PelbevanSet.SystemID + "-" + SettingsModel._PelbevanSet.SystemIDv2;

		/// <summary>
		/// The local flag points every ApiCall and ApiCallBulk at the loopback server on port
		/// 12301, the same port StartWhatsAppLocalServer probes. Otherwise the configured remote
		/// API base is used. Like _waSysId, it is fixed at type initialization.
		/// </summary>
		public static string _waAPIBase = PelbevanPref._runtime._pelbevanVersionFileData.isWhatsAppLocal ? "http://localhost:12301/v1/" : SettingsModel._PelbevanSet.WhatappApi;
		/// <summary>
		/// Guards the check-and-set of IsWALoading and the one-time ProcessExit registration, so
		/// two concurrent starts cannot both pass the loading check.
		/// </summary>
		private static readonly object _waLock = new object();
		private static bool _processExitHandlerRegistered = false;
		/// <summary>
		/// Set only after a launched executable is seen listening; OnProcessExitWhatsApp kills
		/// exactly this process.
		/// </summary>
		public static Process whatsappLocalProcess = null;

		const string BaileysServiceName = "PelbeVan WhatsApp Service";

		/// <summary>
		/// One RestClient per distinct base URL, created on first use and reused by every later
		/// call to that URL.
		/// </summary>
		private static readonly ConcurrentDictionary<string, RestClient> _restClients = new ConcurrentDictionary<string, RestClient>();

		private static RestClient GetRestClient(string baseUrl)
		{
			return _restClients.GetOrAdd(baseUrl, url => new RestClient(url));
		}
		/// <summary>
		/// Returns at once unless WhatsApp is enabled and the local mode is selected. The locked
		/// section lets only one caller proceed while IsWALoading is true; every exit path after
		/// that clears the flag again, either explicitly or in the finally block.
		/// </summary>
		public static async Task StartWhatsAppLocalServer()
		{
			if (!SettingsModel._PelbevanSet.Whatsapp || !PelbevanPref._runtime._pelbevanVersionFileData.isWhatsAppLocal) return;
			lock (_waLock)
			{
				if (_waVM.StopCheckingWA)
					return;
				if (_waVM.IsWALoading)
					return;
				_waVM.IsWALoading = true;
			}
			var serverProcessName = "PelbeVan_WA";
			var nodePort = 12301;
			var webPort = 12302;
			var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, serverProcessName + ".exe");
			var engine = SettingsModel._PelbevanSet.GetWhatsAppEngine();
			// WARetry is only read here. Once it exceeds 10, StopCheckingWA is set and every later
			// call returns at the locked check above.
			if (_waVM.WARetry > 10)
			{
				_waVM.StopCheckingWA = true;
				_waVM.IsWALoading = false;
				return;
			}

			if (_waVM.IsWARunning)
			{
				_waVM.IsWALoading = false;
				return;
			}

			// Only the WhatsAppWeb engine needs the executable; Baileys runs as a separately
			// installed service.
			if (engine == WhatsAppEngineType.WhatsAppWeb && !File.Exists(exePath))
			{
				MessageBox2.GetService().ShowE($"WhatsApp server not found at " + exePath);
				MessageBox2.GetService().Debug($"WhatsApp server not found at {exePath}");
				_waVM.IsWALoading = false;
				return;
			}

			// IsPortAvailable returning false means something already listens there, so the server
			// is treated as running and nothing is launched. Either port being taken is enough.
			if (!IsPortAvailable(nodePort))
			{
				_waVM.IsWARunning = true;
				_waVM.IsWALoading = false;
				PelbevanPref._runtime.AddProgressData("WhatsApp", "Server already running on port 12301.");
				return;
			}

			if (!IsPortAvailable(webPort))
			{
				_waVM.IsWARunning = true;
				_waVM.IsWALoading = false;
				PelbevanPref._runtime.AddProgressData("WhatsApp", "Server already running on port 12302.");
				return;
			}

			try
			{
				if (engine == WhatsAppEngineType.Baileys)
				{
					// Returns inside the try, so the finally block still clears IsWALoading.
					await EnsureBaileysServiceRunningAsync(nodePort);
					return;
				}

				// Leftover PelbeVan_WA processes are killed before starting a new one. The ports are
				// then checked again because something other than that process may still hold
				// them.
				var processes = Process.GetProcessesByName(serverProcessName);
				foreach (var proc in processes)
				{
					try
					{
						proc.Kill();
						proc.WaitForExit();
					}
					catch (Exception ex)
					{
						MessageBox2.GetService().Debug($"Failed to kill process {proc.Id}: {ex.Message}");
					}
				}

				if (!IsPortAvailable(nodePort))
				{
					MessageBox2.GetService().ShowE($"Port {nodePort} is already in use. Please free the port and try again.");
					return;
				}

				if (!IsPortAvailable(webPort))
				{
					MessageBox2.GetService().ShowE($"Port {webPort} is already in use. Please free the port and try again.");
					return;
				}

				// Only hook ProcessExit in the bundled engine — Baileys runs as a
				// Windows service that owns its own lifetime independent of PelbeVan.
				lock (_waLock)
				{
					if (!_processExitHandlerRegistered)
					{
						AppDomain.CurrentDomain.ProcessExit += OnProcessExitWhatsApp;
						_processExitHandlerRegistered = true;
					}
				}

				// The server is started hidden with no output redirection, so its console output
				// is not captured here.
				var startInfo = new ProcessStartInfo()
				{
					FileName = exePath,
					UseShellExecute = true,
					RedirectStandardOutput = false,
					RedirectStandardError = false,
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden
				};

				var process = new Process() { StartInfo = startInfo, EnableRaisingEvents = false };
				bool started = false;

				try
				{
					started = process.Start();
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowE("Failed to start WhatsApp server: " + ex.Message);
					MessageBox2.GetService().Debug($"Exception: {ex}");
					return;
				}

				if (started)
				{
					// Polls up to 10 times with a 500 ms wait before each probe, about 5 seconds
					// in total. The loop stops as soon as port 12301 is bound.
					var portReady = false;
					for (int i = 0; i < 10; i++)
					{
						await Task.Delay(500);
						if (!IsPortAvailable(nodePort))
						{
							portReady = true;
							break;
						}
					}

					if (portReady)
					{
						PelbevanPref._runtime.AddProgressData("WhatsApp", "Server started!");
						// Stored only when the port came up, so OnProcessExitWhatsApp kills only a
						// process seen listening.
						whatsappLocalProcess = process;
						_waVM.IsWARunning = true;
					}
					else
					{
						_waVM.IsWARunning = true;
					}
				}
				else
				{
					MessageBox2.GetService().Debug("Failed to start WhatsApp server process.");
					_waVM.IsWARunning = false;
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug("Exception: " + ex.ToString());
				_waVM.IsWARunning = false;
			}
			finally
			{
				_waVM.IsWALoading = false;
			}
		}

		/// <summary>
		/// Runs at application exit after StartWhatsAppLocalServer registered it. It ends the
		/// launched server and waits for it to terminate.
		/// </summary>
		private static void OnProcessExitWhatsApp(object? sender, EventArgs e)
		{
			if (whatsappLocalProcess != null && !whatsappLocalProcess.HasExited)
			{
				whatsappLocalProcess.Kill();
				whatsappLocalProcess.WaitForExit();
			}
		}

		/// <summary>
		/// Binds a listener on the loopback address and releases it at once. A SocketException,
		/// such as the port already being bound, is read as "in use". Callers use "not available"
		/// to mean a server is listening.
		/// </summary>
		private static bool IsPortAvailable(int port)
		{
			try
			{
				using var listener = new TcpListener(IPAddress.Loopback, port);
				listener.Start();
				listener.Stop();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		/// <summary>
		/// For Baileys, just verify the Node service is reachable. Asks the
		/// Windows Service Manager to start it by its DisplayName first.
		/// </summary>
		private static async Task EnsureBaileysServiceRunningAsync(int nodePort)
		{
			// Reports progress, starts the service, then probes port 12301 up to 20 times. The
			// first probe is immediate and the rest follow 500 ms waits, for roughly 10 seconds in
			// total. The result sets IsWARunning.
			PelbevanPref._runtime.AddProgressData("WhatsApp", "Ensuring WhatsApp service (Baileys) is running...");

			// Always attempt a start; it's a no-op if the service is already running.
			TryStartWindowsService(BaileysServiceName);

			var portReady = false;
			for (int i = 0; i < 20; i++)
			{
				if (!IsPortAvailable(nodePort))
				{
					portReady = true;
					break;
				}
				await Task.Delay(500);
			}

			if (portReady)
			{
				PelbevanPref._runtime.AddProgressData("WhatsApp", "WhatsApp service (Baileys) is running.");
				_waVM.IsWARunning = true;
			}
			else
			{
				MessageBox2.GetService().Debug($"Baileys WhatsApp service not reachable on port {nodePort}. Is '{BaileysServiceName}' installed and running?");
				_waVM.IsWARunning = false;
			}
		}

		/// <summary>
		/// Asks Windows Service Manager to start the named service if it's currently
		/// stopped. Failures are only logged.
		/// </summary>
		private static void TryStartWindowsService(string displayName)
		{
			// Builds a PowerShell command that starts the service only when its status is not
			// Running. Single quotes in the name are doubled, as PowerShell single-quoted strings
			// require. Double quotes are removed because the whole command is wrapped in double
			// quotes. A null name becomes an empty string.
			try
			{
				// PowerShell Get-Service matches by DisplayName reliably and needs no extra NuGet.
				var psi = new ProcessStartInfo
				{
					FileName = "powershell",
					Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"Get-Service -DisplayName '" + (displayName ?? "").Replace("'", "''").Replace("\"", "") + "' | Where-Object { $_.Status -ne 'Running' } | Start-Service\"",
					UseShellExecute = false,
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden,
				};
				using var p = Process.Start(psi);
				// Waits at most 8 seconds; the result and exit code are not inspected.
				p?.WaitForExit(8000);
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug("TryStartWindowsService failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Path to the self-contained baileys folder shipped next to PelbeVan.exe.
		/// Contains node.exe so we don't need to assume Node is on the system PATH.
		/// </summary>
		public static string BaileysFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelbeVan_WA_Baileys");
		/// <summary>
		/// When this file is missing, the install and uninstall methods fall back to "node"
		/// resolved from PATH.
		/// </summary>
		public static string BaileysNodePath => Path.Combine(BaileysFolder, "node.exe");

		/// <summary>
		/// Launches the baileys folder's service/install-service.js via UAC elevation.
		/// Returns (ok, message) for the caller to show in a MessageBox.
		/// </summary>
		public static async Task<(bool ok, string message)> InstallBaileysServiceAsync()
		{
			// Install and uninstall both need the PelbeVan_WA_Baileys folder next to the executable.
			if (!Directory.Exists(BaileysFolder))
				return (false, "'PelbeVan_WA_Baileys' folder not found next to PelbeVan.\n" +
				               "Expected at: " + BaileysFolder + "\n" +
				               "Unzip the service package there and try again.");

			// Both the folder and the script must exist; otherwise the method returns a failure
			// message without launching anything.
			var scriptPath = Path.Combine(BaileysFolder, "service", "install-service.js");
			if (!File.Exists(scriptPath))
				return (false, "Installer not found:\n" + scriptPath);

			// Prefer the bundled node.exe; fall back to PATH node if missing (shouldn't happen after unzip).
			var nodeExe = File.Exists(BaileysNodePath) ? BaileysNodePath : "node";
			try
			{
				// The runas verb requires UseShellExecute to be true; it makes Windows show the
				// elevation prompt before the installer runs.
				var psi = new ProcessStartInfo
				{
					FileName = nodeExe,
					Arguments = "\"" + scriptPath + "\"",
					WorkingDirectory = BaileysFolder,
					UseShellExecute = true,
					Verb = "runas", // triggers UAC — installer needs admin for Windows Service
				};
				var p = Process.Start(psi);
				if (p == null) return (false, "Failed to launch the installer.");
				// Waits up to 60 seconds on a thread-pool thread so the awaiting caller is not
				// blocked.
				await Task.Run(() => p.WaitForExit(60000));
			}
			catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
			{
				// The filter catches only the Win32 error code that this handler treats as the
				// user declining the elevation prompt; any other launch failure falls to the
				// general handler.
				return (false, "Installation cancelled — administrator permission was declined.");
			}
			catch (Exception ex)
			{
				return (false, "Install error: " + ex.Message);
			}

			// After the installer finishes or times out, probes port 12301 for roughly 10 seconds.
			// Once the installer has launched, ok is true whether or not the port came up; only
			// the message differs.
			for (int i = 0; i < 20; i++)
			{
				if (!IsPortAvailable(12301))
					return (true, "'PelbeVan WhatsApp Service' installed and running.");
				await Task.Delay(500);
			}
			return (true, "Service installed. It may take a moment to start — use 'Test' to confirm.");
		}

		public static async Task<(bool ok, string message)> UninstallBaileysServiceAsync()
		{
			if (!Directory.Exists(BaileysFolder))
				return (false, "'PelbeVan_WA_Baileys' folder not found next to PelbeVan.\n" +
				               "Expected at: " + BaileysFolder);

			// Mirrors InstallBaileysServiceAsync, with the opposite final check: success means
			// port 12301 has become free.
			var scriptPath = Path.Combine(BaileysFolder, "service", "uninstall-service.js");
			if (!File.Exists(scriptPath))
				return (false, "Uninstaller not found:\n" + scriptPath);

			var nodeExe = File.Exists(BaileysNodePath) ? BaileysNodePath : "node";
			try
			{
				var psi = new ProcessStartInfo
				{
					FileName = nodeExe,
					Arguments = "\"" + scriptPath + "\"",
					WorkingDirectory = BaileysFolder,
					UseShellExecute = true,
					Verb = "runas",
				};
				var p = Process.Start(psi);
				if (p == null) return (false, "Failed to launch the uninstaller.");
				await Task.Run(() => p.WaitForExit(60000));
			}
			catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
			{
				return (false, "Uninstall cancelled — administrator permission was declined.");
			}
			catch (Exception ex)
			{
				return (false, "Uninstall error: " + ex.Message);
			}

			// node-windows uninstall is async (StopService preStop + remove), so the
			// port can stay bound for a few more seconds after WaitForExit returns.
			for (int i = 0; i < 20; i++)
			{
				if (IsPortAvailable(12301))
					return (true, "'PelbeVan WhatsApp Service' uninstalled.");
				await Task.Delay(500);
			}
			return (true, "Uninstall requested — the service may take a moment to stop.");
		}

		public static async Task<(bool ok, string message)> TestBaileysServiceAsync()
		{
			// A free port means nothing listens on 12301, so the API is not called at all.
			if (IsPortAvailable(12301))
				return (false, "WhatsApp service is not running (port 12301 is not listening).\n" +
				               "Install the service, or make sure 'PelbeVan WhatsApp Service' is started.");

			try
			{
				// FirstCheckApi also overwrites _waVM.Status as a side effect. The status strings
				// "ready" and "QR" match the ones GetWAQrPrime handles.
				var status = await FirstCheckApi();
				var state = status?.status ?? "";
				var msg = status?.Message ?? "";

				if (state == "ready")
					return (true, "Service reachable. WhatsApp is connected.");
				if (state == "QR")
					return (true, "Service reachable. Waiting for QR scan — open the WhatsApp widget to pair.");
				return (true, "Service reachable. Status: " + (!string.IsNullOrEmpty(msg) ? msg : state));
			}
			catch (Exception ex)
			{
				return (false, "Service is running but the API test failed: " + ex.Message);
			}
		}
		/// <summary>
		/// Builds the request from _waSysId and the shop name and stores the response in
		/// _waVM.Status before returning it.
		/// </summary>
		public static async Task<WAResponseX> LoadapiNewAsync(bool force = false)
		{
			var urldata = new reqWhatsApp { systemid = _waSysId, refsys = SettingsModel._PelbevanSet.ShopName };
			var apix = "PelbeVanNew";
			// force selects the PelbeVanNewF endpoint instead of PelbeVanNew.
			if (force)
				apix = "PelbeVanNewF";

			_waVM.Status = await ApiCall(apix, urldata);
			return _waVM.Status;
		}
		public static async Task<WAResponseX> InitializeLocalClient()
		{
			var urldata = new reqWhatsApp { systemid = _waSysId, refsys = SettingsModel._PelbevanSet.ShopName };
			var apix = "Initialize";
			_waVM.Status = await ApiCall(apix, urldata);
			return _waVM.Status;
		}

		/// <summary>
		/// Posts the same "kill" endpoint that LocalWaLogout uses, but only stores the result
		/// instead of returning it.
		/// </summary>
		private static async Task LogoutWALocal()
		{

			var urldata = new reqWhatsApp { systemid = _waSysId, refsys = SettingsModel._PelbevanSet.ShopName };
			var apix = "kill";
			_waVM.Status = await ApiCall(apix, urldata);
		}
		public static async Task<WAResponseX> FirstCheckApi()
		{
			var urldata = new reqWhatsApp { systemid = _waSysId, refsys = SettingsModel._PelbevanSet.ShopName };
			var apix = "FirstCheck";
			_waVM.Status = await ApiCall(apix, urldata);
			return _waVM.Status;
		}


		/// <summary>
		/// Maps the call type to an endpoint name. A value not in the switch leaves apix empty and
		/// returns a default statusv2 without any request.
		/// </summary>
		public static async Task<statusv2> SharedWAApiCall(WASharedCalltype function, object? _obj = null)
		{
			statusv2 res = new();
			var url = "http://wa-shared.example:22303/v1/torlenor";
			var apix = "";
			switch (function)
			{
				case WASharedCalltype.Ping: apix = "Ping"; break;
				case WASharedCalltype.OTP: apix = "SendOTP"; break;
				case WASharedCalltype.Text: apix = "SendText"; break;
				case WASharedCalltype.PDF: apix = "SendPDF"; break;
				case WASharedCalltype.Image: apix = "SendImage"; break;

			}
			if (apix == "")
				return res;
			var client = GetRestClient(url);
			var request = new RestRequest(apix, Method.Post);
			if (_obj != null)
				request.AddJsonBody(_obj);
			RestResponse response = await client.ExecutePostAsync(request);
			// The content is deserialized only for HTTP 200 with valid JSON; any other response
			// returns the default statusv2 created at the start.
			if (response.StatusCode == System.Net.HttpStatusCode.OK && ZendeRixHelper.IsValidJson(response.Content))
			{
				res = JsonConvert.DeserializeObject<statusv2>(response.Content);
			}
			return res;
		}

		private static WAResponseX statusChange(statusv2 status)
		{
			return new WAResponseX
			{
				id = status.id,
				status = status.status ? "true" : "false",
				Message = status.message,
				nextCheck = status.nextCheck,
				qrcode = status.qrcode,
				stopCheck = status.stopCheck
			};
		}

		/// <summary>
		/// Every single-message and session call ends here. An expired subscription shows a notice
		/// and returns WASent = false with no request. Otherwise it posts the JSON body to
		/// _waAPIBase plus apifun, adding the authorization header only in local mode.
		/// </summary>
		public static async Task<WAResponseX> ApiCall(string apifun, reqWhatsApp json)
		{
			if (PelbevanPref._runtime._pelbevanVersionFileData.IsExpired)
			{
				MessageBox2.GetService().ShowN("Your WhatsApp Subscription is expired. Please update to continue using WhatsApp features.", "WhatsApp Expired");
				return new WAResponseX { WASent = false };
			}
			var client = GetRestClient(_waAPIBase);
			var request = new RestRequest(apifun, Method.Post);
			if (PelbevanPref._runtime._pelbevanVersionFileData.isWhatsAppLocal)
				request.AddHeader("authorization", ZendeRixHelper.LocalWAHeader());
			request.AddJsonBody(json);
			RestResponse response = await client.ExecutePostAsync(request);
			if (response.StatusCode == System.Net.HttpStatusCode.OK)
			{
				if (ZendeRixHelper.IsValidJson(response.Content))
				{
					// APIResponse is set only on this path, so callers can tell a parsed server
					// reply from the two fallback objects below.
					WAResponseX res = JsonConvert.DeserializeObject<WAResponseX>(response.Content);
					res.APIResponse = true;
					// Only this exact status string produces the delivery toast; other statuses
					// return silently.
					if (res.status == "Invoice Sent")
					{
						MessageBox2.GetService().ShowS("WhatsApp message delivered!");
					}
					return res;
				}
				else
				{
					return new WAResponseX { Message = "Invalid response" };
				}
			}
			else
			{
				return new WAResponseX { Message = "Unable to connect to server" };
			}
		}

		/// <summary>
		/// Same flow as ApiCall, but it returns statusBulk and shows "Message delivered" when the
		/// returned status is "true" in any letter case. A non-200 reply returns an empty
		/// statusBulk.
		/// </summary>
		public static async Task<statusBulk> ApiCallBulk(string apifun, object json)
		{
			if (PelbevanPref._runtime._pelbevanVersionFileData.IsExpired)
			{
				MessageBox2.GetService().ShowN("Your WhatsApp Subscription is expired. Please update to continue using WhatsApp features.", "WhatsApp Expired");
				return new statusBulk { response = "Your WhatsApp Subscription is expired. Please update to continue using WhatsApp features." };
			}
			var client = GetRestClient(_waAPIBase);
			var request = new RestRequest(apifun, Method.Post);
			if (PelbevanPref._runtime._pelbevanVersionFileData.isWhatsAppLocal)
				request.AddHeader("authorization", ZendeRixHelper.LocalWAHeader());
			request.AddJsonBody(json);
			RestResponse response = await client.ExecutePostAsync(request);
			if (response.StatusCode == System.Net.HttpStatusCode.OK)
			{
				var res = JsonConvert.DeserializeObject<statusBulk>(response.Content);
				if (res.status.ToLower() == "true")
				{
					MessageBox2.GetService().ShowS("Message delivered");
				}
				return res;
			}

			else
				return new statusBulk();
		}
		public static async Task<WAResponseX> LocalWaLogout()
		{
			var urldata = new reqWhatsApp { systemid = _waSysId, refsys = SettingsModel._PelbevanSet.ShopName };
			return await ZendeRix.cs.WhatsappHelper.ApiCall("kill", urldata); // this is logout
		}

		public static async Task LocalWaRestart()
		{
			// The UI flags are reset before the request so the widget shows progress and hides the
			// connected icon while the server restarts.
			_waVM.serverStatus = "Restarting WhatsApp...";
			_waVM.showPgrss = true;
			_waVM.showReload = false;
			_waVM.isWhatsAppConnected = false;
			_waVM.showWAIcon = false;

			var urldata = new reqWhatsApp { systemid = _waSysId, refsys = SettingsModel._PelbevanSet.ShopName };
			_waVM.Status = await ZendeRix.cs.WhatsappHelper.ApiCall("restart", urldata);
		}
		public static async Task<WAResponseX> WaLogout()
		{
			var urldata = new reqWhatsApp { systemid = _waSysId, refsys = SettingsModel._PelbevanSet.ShopName };
			return await ZendeRix.cs.WhatsappHelper.ApiCall("pelbevanLogout", urldata);
		}
		/// <summary>
		/// Differs from SendPDFAsync only in the endpoint; both send the same customer, location
		/// and invoice fields along with the media.
		/// </summary>
		public static async Task<WAResponseX> SendFileAsync(string mob, string msg, string file, string filename, string docType = "", string customerName = "", string customerLoc = "", object details = null)
		{
			var apix = "sendMedia";
			reqWhatsApp urldata = new()
			{
				mobile = mob,
				caption = msg,
				media = file,
				systemid = _waSysId,
				filename = filename,
				refsys = SettingsModel._PelbevanSet.ShopName,
				doctype = docType,
				customer = customerName,
				loc = customerLoc,
				invdetails = details,
				shopname = SettingsModel._PelbevanSet.ShopName
			};
			return await ApiCall(apix, urldata);
		}

		public static async Task<WAResponseX> SendPDFAsync(string mob, string msg, string file, string filename, string docType = "", string customerName = "", string customerLoc = "", object details = null)
		{
			var apix = "sendPDF";
			reqWhatsApp urldata = new()
			{
				mobile = mob,
				caption = msg,
				media = file,
				systemid = _waSysId,
				filename = filename,
				refsys = SettingsModel._PelbevanSet.ShopName,
				doctype = docType,
				customer = customerName,
				loc = customerLoc,
				invdetails = details,
				shopname = SettingsModel._PelbevanSet.ShopName
			};
			return await ApiCall(apix, urldata);
		}

		/// <summary>
		/// Sends only the number, text and system id; refsys and shopname are not set for plain
		/// messages.
		/// </summary>
		public static async Task<WAResponseX> SendmsgAsync(string mob, string msg)
		{
			var apix = "sendMessage";
			reqWhatsApp urldata = new()
			{
				mobile = mob,
				caption = msg,
				systemid = _waSysId,
			};
			return await ApiCall(apix, urldata);
		}
		public static async Task<statusBulk> SendBulkMsgAsync(List<string> mob, string msg)
		{
			// Generates one random id per number, in the same order, so ids[i] pairs with mob[i].
			// An empty list sends empty mob and ids arrays.
			var ids = new List<string>();
			foreach (var item in mob)
			{
				ids.Add(ZendeRixHelper.RandomString(10, false, true));
			}
			var apix = "sendBulkMessage";
			var obj = new { mob, msg, systemid = _waSysId, ids };
			return await ApiCallBulk(apix, obj);
		}
		public static async Task<statusBulk> SendBulkFileAsync(List<string> mob, string msg, string file, string filename = "")
		{
			var ids = new List<string>();
			foreach (var item in mob)
			{
				ids.Add(ZendeRixHelper.RandomString(10, false, true));
			}
			var apix = "sendBulkMedia";
			var obj = new { mob, msg, media = file, systemid = _waSysId, filename, ids };
			return await ApiCallBulk(apix, obj);
		}

		/// <summary>
		/// Returns the whole file as Base64, or an empty string after showing an error dialog if
		/// the read fails.
		/// </summary>
		public static string imgToBase64Async(string filename)
		{

			try
			{
				byte[] bytes = File.ReadAllBytes(filename);
				return Convert.ToBase64String(bytes);

			}
			catch (Exception ex)
			{
				MessageBox2.GetService().ShowE(ex.Message, "Base64 convert error");
				return "";
			}
		}
		/// <summary>
		/// With "FirstCheck", a ready session marks the UI connected and returns, a QR reply shows
		/// the code then falls into polling, and any other reply forces a new session. "LogOut"
		/// logs out and returns. Any other mode, including the empty default, starts polling with
		/// an empty response. That uses the 15-second default wait before the first
		/// LoadapiNewAsync.
		/// </summary>
		private static async Task GetWAQrPrime(string mode, bool SkipFirstCheck = false)
		{
			try
			{
				WAResponseX apix = new WAResponseX();
				if (mode == "FirstCheck" && SkipFirstCheck == false)
				{
					_waVM.serverStatus = "Looking for old session...";
					apix = await FirstCheckApi();
					if (apix.status == "ready")
					{
						_waVM.retryNo = 0;
						_waVM.showWAIcon = true;
						_waVM.isWhatsAppConnected = true;
						_waVM.iconColor = "#FF41A43C";
						_waVM.showReload = false;
						_waVM.showPgrss = false;
						_waVM.serverStatus = "Whatsapp Connected";
						_waVM.IsWALoopRunning = false;

						// Delay a bit to ensure phone notification not shown in between in next loop update.
						await Task.Delay(5000);
						_waVM.LoginDataUpdated();
						return;
					}
					else if (apix.status == "QR")
					{
						_waVM.qrCodeData = apix.qrcode;
						_waVM.serverStatus = "Scan using WhatsApp. (" + _waVM.retryNo + ")";
						_waVM.showPgrss = false;
						_waVM.showReload = false;
						_waVM.isWhatsAppConnected = false;
						_waVM.LoginDataUpdated();
						await Task.Delay(3000);
					}
					else
					{
						_waVM.serverStatus = "Old Session not found";
						// Passing true selects the PelbeVanNewF endpoint, which asks the server
						// for a fresh session.
						apix = await LoadapiNewAsync(true);
						_waVM.LoginDataUpdated();
					}
				}
				else if (mode == "LogOut") // mode= LogOut
				{
					var Status = await WaLogout();
					_waVM.iconColor = "DarkGray";
					await MessageBox2.GetService().ShowMD(Status.status);
					_waVM.showPgrss = false;
					_waVM.showReload = true;
					_waVM.isWhatsAppConnected = false;
					_waVM.serverStatus = "Logged out!";
					_waVM.showWAIcon = false;
					await Task.Delay(5000);
					_waVM.LoginDataUpdated();
					return;
				}
				if (_waVM.IsWALoopRunning)
				{
					if (_waVM.BreakWALoop)
					{
						_waVM.serverStatus = "Force stop the loop";
						_waVM.BreakWALoop = true;
					}
				}
				_waVM.iconColor = "DarkGray";
				bool loop = true;
				// Ends only when a response sets stopCheck, or when an exception escapes to the
				// catch below.
				while (loop)
				{
					_waVM.LoginDataUpdated();
					_waVM.serverStatus = "Sending Request (" + _waVM.retryNo + ")...";
					_waVM.IsWALoopRunning = true;
					if (apix.stopCheck == true)
					{
						_waVM.IsWALoopRunning = false;
						return;
					}

					// The server sets the wait between polls. A missing nextCheck waits 15
					// seconds, moving loadingValue from 0 to 14 once per second for the progress
					// bar.
					var nextQrCheck = apix.nextCheck == null ? 15 : apix.nextCheck.Value;
					_waVM.loadingMax = nextQrCheck;
					for (int i = 0; i < nextQrCheck; i++)
					{
						_waVM.loadingValue = i;
						await Task.Delay(1000);
					}
					_waVM.loadingValue = 0;

					apix = await LoadapiNewAsync();
					_waVM.serverStatus = apix.status;
					_waVM.retryNo++;
				}

			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug(ex.Message);
			}
		}
		public static bool IsAuthCalling = false;


		private static void ActivateSharedWA()
		{
			connectToSharedWa();

		}
		/// <summary>
		/// Purchased installs run the QR polling flow and others ping the shared service. Neither
		/// task is awaited, so this returns immediately while polling continues in the background.
		/// </summary>
		public static void loadqrAsync(string mode = "")
		{
			if (!SettingsModel._PelbevanSet.Whatsapp)
				return;
			if (PelbevanPref._runtime._pelbevanVersionFileData.isWhatsAppPurchased)
				GetWAQrPrime(mode);
			else
				ActivateSharedWA();
		}

		/// <summary>
		/// Pings the shared service until it reports status true, waiting 35 seconds after each
		/// failed ping. err reaches 21 after the 21st failed ping, so it gives up after about 12
		/// minutes without changing the UI.
		/// </summary>
		public static async Task connectToSharedWa()
		{
			var loop = true;
			var err = 0;
			var urldata = new
			{
				systemid = _waSysId,
				refsys = SettingsModel._PelbevanSet.ShopName
			};
			while (loop)
			{
				var status = await SharedWAApiCall(WASharedCalltype.Ping);
				if (status.status == true)
				{
					_waVM.iconColor = "#FF41A43C";
					_waVM.serverStatus = "WhatsApp Connected";
					_waVM.isWhatsAppConnected = true;
					loop = false;
					break;
				}
				await Task.Delay(35000);
				err++;
				if (err > 20)
					break;

			}
		}
		/// <summary>
		/// Status pushes may arrive on a background thread; the method re-invokes itself on the UI
		/// thread before touching view-model properties.
		/// </summary>
		public static void OnStatusChanged(PelbeVanTcpServer.WATcpResponse res)
		{
			if (!UiThreadBridge.IsOnUiThread())
			{
				UiThreadBridge.InvokeOnUiThread(() => OnStatusChanged(res));
				return;
			}
			try
			{
				_waVM.qrCodeData = res.QrCode;
				// When connected, the message is shown, or "WhatsApp Connected" if it is null.
				// When not connected, an empty message falls back to the status text, then to
				// "Unknown".
				_waVM.serverStatus = res.IsConnected
					? (res.Message ?? "WhatsApp Connected")
					: (string.IsNullOrEmpty(res.Message) ? res.Status ?? "Unknown" : res.Message);
				_waVM.showPgrss = res.ShowLoading;
				_waVM.showReload = res.ShowRetry;

				if (res.IsConnected)
				{
					_waVM.showWAIcon = true;
					_waVM.iconColor = "#FF41A43C";

					_waVM.isWhatsAppConnected = true;
				}
				else
				{
					_waVM.showWAIcon = false;
					_waVM.iconColor = "Gray";
					_waVM.isWhatsAppConnected = false;
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug("WhatsApp status update failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Ignores pushes that carry no order details. Any exception from the order handler is
		/// logged rather than thrown, and the task is always already completed.
		/// </summary>
		public static Task OnOrderReceivedChanged(PelbeVanTcpServer.WATcpResponse obj)
		{
			if (obj == null || obj.Msg == null || obj.Msg.orderDetails == null)
				return Task.CompletedTask;
			try
			{
				PelbeVanInvoiceHelper2.GetService().OnWhatsAppOrder(obj.Msg);
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug("WhatsApp order handling failed: " + ex.Message);
			}
			return Task.CompletedTask;
		}
	}
}
