/*
 * Drives a settings page that sets up a shared network folder in three steps: share a folder on
 * this PC or type another PC's path, test it, then turn on syncing. A troubleshooter can also
 * check the connection and offer fixes. Nearly every handler reads or writes the shared settings
 * object's FileServerShareRoot: the browse, create and use-IP actions set it, and test,
 * troubleshoot, sign-in, Explorer and apply read it. Results are shown through Say, which colours
 * text with three frozen brushes. Each awaited action disables its own button or buttons and
 * re-enables them in a finally block, so they come back even when the call fails.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using PelbeVan.UI.Settings;
using ZendeRix.Models;

namespace PelbeVan.Pages.Settings
{
	public partial class GeneralPage : Page
	{
		/// <summary>
		/// Frozen brushes are read-only, so one static instance can serve every page instance; Say
		/// picks among these three.
		/// </summary>
		private static readonly Brush Good = Frozen(0x4c, 0xaf, 0x50);
		private static readonly Brush Bad = Frozen(0xe5, 0x73, 0x73);
		private static readonly Brush Neutral = Frozen(0x9e, 0x9e, 0x9e);

		public GeneralPage()
		{
			InitializeComponent();
		}

		// ------------------------------------------------------------------
		// File server tab
		// ------------------------------------------------------------------

		private void FileServerCard_Loaded(object sender, RoutedEventArgs e)
		{
			RefreshFsStatus();
		}

		private void FsToggle_Changed(object sender, RoutedEventArgs e)
		{
			RefreshFsStatus();
		}

		/// <summary>
		/// Returns quietly if the named status control is still null, which can happen when this
		/// runs while the XAML is still loading.
		/// </summary>
		private void RefreshFsStatus()
		{
			if (tbFsStatus == null)
			{
				return;
			}

			// A null root counts as empty, and trimming makes a whitespace-only root count as not
			// set up.
			var root = (SettingsModel._PelbevanSet.FileServerShareRoot ?? "").Trim();
			// The On/Off text follows the running server's Enabled flag, not the saved setting.
			// LastStatus is appended on a new line only when non-empty, so an empty status gives
			// just "● On — sharing through \\PC\Share".
			if (ZendeRix.cs.LanFileServer.Enabled)
			{
				tbFsStatus.Text = "● On — sharing through " + root +
					(ZendeRix.cs.LanFileServer.LastStatus.Length > 0
						? "\n" + ZendeRix.cs.LanFileServer.LastStatus : "");
				tbFsStatus.Foreground = Good;
				// The apply button is relabelled so the same handler serves as a first-time start
				// and as a manual sync.
				btnFsApply.Content = "Sync now";
			}
			else
			{
				tbFsStatus.Text = root.Length == 0
					? "○ Not set up yet — follow steps 1, 2 and 3."
					: "○ Off — finish step 3 to start sharing through " + root;
				tbFsStatus.Foreground = Neutral;
				btnFsApply.Content = "Turn on & start syncing";
			}
		}

		/// <summary>
		/// true selects the green brush, false the red one, and null the grey one, which is used
		/// for progress and neutral messages.
		/// </summary>
		private static void Say(TextBlock tb, string text, bool? ok)
		{
			tb.Text = text;
			tb.Foreground = ok == true ? Good : (ok == false ? Bad : Neutral);
		}

		/// <summary>
		/// The host panel is shown only while the host option is checked, and the host info text is
		/// rebuilt each time that option is chosen.
		/// </summary>
		private void FsMode_Changed(object sender, RoutedEventArgs e)
		{
			if (pnlFsHost == null)
			{
				return;
			}

			pnlFsHost.Visibility = rbFsHost.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
			if (rbFsHost.IsChecked == true)
			{
				ShowHostInfo();
			}
		}

		private void BrowseHostFolder_Click(object sender, RoutedEventArgs e)
		{
			// PickFolder returns null on cancel, so the whitespace check keeps the current text.
			var dir = PickFolder(tbFsHostFolder.Text);
			if (!string.IsNullOrWhiteSpace(dir))
			{
				tbFsHostFolder.Text = dir;
			}
		}

		/// <summary>
		/// The chosen folder goes straight into the settings object, where the test, troubleshooter
		/// and apply steps read it.
		/// </summary>
		private void BrowseShareRoot_Click(object sender, RoutedEventArgs e)
		{
			var dir = PickFolder(SettingsModel._PelbevanSet.FileServerShareRoot);
			if (!string.IsNullOrWhiteSpace(dir))
			{
				SettingsModel._PelbevanSet.FileServerShareRoot = dir;
			}
		}

		private void BrowseCacheDir_Click(object sender, RoutedEventArgs e)
		{
			var dir = PickFolder(SettingsModel._PelbevanSet.FileServerLocalCache);
			if (!string.IsNullOrWhiteSpace(dir))
			{
				SettingsModel._PelbevanSet.FileServerLocalCache = dir;
			}
		}

		private async void CreateShare_Click(object sender, RoutedEventArgs e)
		{
			btnFsCreate.IsEnabled = false;
			Say(tbFsCreateResult, "Waiting for Windows… approve the administrator prompt if it appears.", null);
			try
			{
				// On success result.Message carries the new share path, which becomes the share
				// root. On failure it carries the error text instead.
				var result = await ZendeRix.cs.LanFileServer.CreateShareOnThisPcAsync(tbFsHostFolder.Text);
				if (result.Ok)
				{
					SettingsModel._PelbevanSet.FileServerShareRoot = result.Message;
					Say(tbFsCreateResult,
						"✔ Shared as " + result.Message + "\n" +
						"On every other PC choose 'Connect to another PC' and type exactly this path. Now do step 2.", true);
				}
				else
				{
					Say(tbFsCreateResult, result.Message, false);
				}
			}
			finally
			{
				btnFsCreate.IsEnabled = true;
			}
		}

		private async void TestShareRoot_Click(object sender, RoutedEventArgs e)
		{
			btnFsTest.IsEnabled = false;
			Say(tbFsTestResult, "Testing…", null);
			try
			{
				// Tests whatever root is currently in settings, then adds a ✔ or ✖ mark and a
				// next-step hint to the message.
				var result = await ZendeRix.cs.LanFileServer.TestAsync(SettingsModel._PelbevanSet.FileServerShareRoot);
				Say(tbFsTestResult,
					(result.Ok ? "✔ " : "✖ ") + result.Message +
						(result.Ok ? "\nNow do step 3." : "\nClick 'Troubleshoot' to find out why and fix it."), result.Ok);
			}
			finally
			{
				btnFsTest.IsEnabled = true;
			}
		}

		// ------------------------------------------------------------------
		// Troubleshooter
		// ------------------------------------------------------------------

		private ZendeRix.cs.LanFileServerDoctor.Report _fsReport;

		private async void Troubleshoot_Click(object sender, RoutedEventArgs e)
		{
			await RunTroubleshooterAsync();
		}

		/// <summary>
		/// Resets the panel first: it hides every fix panel and button, clears the old check rows
		/// and the fix message, so nothing from an earlier run remains. Sign-in, use-IP and
		/// fix-here also call this to re-check after a change. Any exception from the diagnosis
		/// ends up in the summary text.
		/// </summary>
		private async System.Threading.Tasks.Task RunTroubleshooterAsync()
		{
			btnFsTrouble.IsEnabled = btnFsRerun.IsEnabled = false;
			pnlFsTrouble.Visibility = Visibility.Visible;
			pnlFsSignIn.Visibility = pnlFsUseIp.Visibility = Visibility.Collapsed;
			btnFsFixHere.Visibility = btnFsExplorer.Visibility = Visibility.Collapsed;
			tbFsFixResult.Text = "";
			pnlFsChecks.Children.Clear();
			Say(tbFsTroubleSummary, "Checking… this can take up to half a minute.", null);

			try
			{
				var report = await ZendeRix.cs.LanFileServerDoctor.DiagnoseAsync(
					SettingsModel._PelbevanSet.FileServerShareRoot);
				_fsReport = report;
				ShowReport(report);
			}
			catch (Exception ex)
			{
				Say(tbFsTroubleSummary, "✖ The troubleshooter stopped: " + ex.Message, false);
			}
			finally
			{
				btnFsTrouble.IsEnabled = btnFsRerun.IsEnabled = true;
			}
		}

		/// <summary>
		/// Adds one row per check in report order, then shows the fix controls whose flags are set
		/// in the report.
		/// </summary>
		private void ShowReport(ZendeRix.cs.LanFileServerDoctor.Report rep)
		{
			pnlFsChecks.Children.Clear();
			foreach (var c in rep.Checks)
			{
				pnlFsChecks.Children.Add(CheckRow(c));
			}

			if (rep.Ok)
			{
				Say(tbFsTroubleSummary, "✔ Everything works from this PC. Now do step 3.", true);
				// Also updates the step 2 test result so both places agree once the troubleshooter
				// passes.
				Say(tbFsTestResult, "✔ Connected. Now do step 3.", true);
			}
			else
			{
				// The prompt to fix the ✖ appears only when the last check failed. A failing
				// report whose last check is, say, a Warn gets an empty red summary.
				Say(tbFsTroubleSummary,
					rep.Checks.Count > 0 && rep.Checks[rep.Checks.Count - 1].State == ZendeRix.cs.LanFileServerDoctor.State.Fail
						? "Fix the ✖ above, then click 'Check again'."
						: "", false);
			}

			var fixes = rep.Fixes;
			pnlFsSignIn.Visibility = fixes.HasFlag(ZendeRix.cs.LanFileServerDoctor.Fix.SignIn) ? Visibility.Visible : Visibility.Collapsed;
			pnlFsUseIp.Visibility = fixes.HasFlag(ZendeRix.cs.LanFileServerDoctor.Fix.UseIp) ? Visibility.Visible : Visibility.Collapsed;
			// The server-fix button needs both the flag and IsThisPc, because
			// FixSharingOnThisPcAsync acts on the local machine only.
			btnFsFixHere.Visibility = fixes.HasFlag(ZendeRix.cs.LanFileServerDoctor.Fix.FixServerPc) && rep.IsThisPc ? Visibility.Visible : Visibility.Collapsed;
			btnFsExplorer.Visibility = fixes.HasFlag(ZendeRix.cs.LanFileServerDoctor.Fix.OpenInExplorer) ? Visibility.Visible : Visibility.Collapsed;

			// Clears any earlier sign-in message whenever the sign-in panel is shown again.
			if (pnlFsSignIn.Visibility == Visibility.Visible)
			{
				tbFsSignInResult.Text = "";
			}
		}

		/// <summary>
		/// Ok maps to a green ✔, Warn to an amber ⚠ (a new frozen brush on each call), and any
		/// other state to a red ✖. The row is a grid with a 24-pixel mark column, and the rest of
		/// the width holds the title above the detail.
		/// </summary>
		private static UIElement CheckRow(ZendeRix.cs.LanFileServerDoctor.Check c)
		{
			var (mark, brush) = c.State switch
			{
				ZendeRix.cs.LanFileServerDoctor.State.Ok => ("✔", Good),
				ZendeRix.cs.LanFileServerDoctor.State.Warn => ("⚠", Frozen(0xff, 0xb7, 0x4d)),
				_ => ("✖", Bad),
			};

			var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			var m = new TextBlock { Text = mark, Foreground = brush, FontWeight = FontWeights.Bold };
			var text = new StackPanel();
			text.Children.Add(new TextBlock { Text = c.Title, FontWeight = FontWeights.SemiBold });
			var detail = new TextBlock
			{
				Text = c.Detail,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 1, 0, 0)
			};
			// A resource reference rather than a fixed size, so the detail follows the
			// FontSizeCaption resource if it changes.
			detail.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeCaption");
			// Details of passed checks are faded to 70% opacity; warnings and failures take the
			// mark's colour instead.
			if (c.State == ZendeRix.cs.LanFileServerDoctor.State.Ok)
			{
				detail.Opacity = 0.7;
			}
			else
			{
				detail.Foreground = brush;
			}
			text.Children.Add(detail);
			Grid.SetColumn(text, 1);

			row.Children.Add(m);
			row.Children.Add(text);
			return row;
		}

		private void FsTroubleClose_Click(object sender, RoutedEventArgs e)
		{
			pnlFsTrouble.Visibility = Visibility.Collapsed;
			// Closing the troubleshooter also clears any typed password.
			pbFsPass.Password = "";
		}

		private async void FsSignIn_Click(object sender, RoutedEventArgs e)
		{
			btnFsSignIn.IsEnabled = false;
			Say(tbFsSignInResult, "Signing in…", null);
			try
			{
				var result = await ZendeRix.cs.LanFileServerDoctor.SignInAsync(
					SettingsModel._PelbevanSet.FileServerShareRoot,
					tbFsUser.Text,
					pbFsPass.Password,
					cbFsRemember.IsChecked == true);

				// A failed sign-in keeps its message in the sign-in panel and skips the re-check.
				if (!result.Ok)
				{
					Say(tbFsSignInResult, "✖ " + result.Message, false);
					return;
				}

				pbFsPass.Password = "";
				await RunTroubleshooterAsync();
				// Written after the re-check because RunTroubleshooterAsync clears tbFsFixResult;
				// writing it earlier would have it wiped.
				Say(tbFsFixResult, "✔ " + result.Message, true);
			}
			catch (Exception ex)
			{
				Say(tbFsSignInResult, "✖ " + ex.Message, false);
			}
			finally
			{
				btnFsSignIn.IsEnabled = true;
			}
		}

		private async void FsUseIp_Click(object sender, RoutedEventArgs e)
		{
			var m = SettingsModel._PelbevanSet;
			var fixed_ = ZendeRix.cs.LanFileServerDoctor.WithHost(m.FileServerShareRoot, tbFsIp.Text);
			// A null from WithHost means the typed address was not accepted. Otherwise the result
			// replaces the share root and the troubleshooter runs again against it.
			if (fixed_ == null)
			{
				Say(tbFsUseIpResult, "✖ Type an IP address like 192.168.1.10.", false);
				return;
			}
			m.FileServerShareRoot = fixed_;
			Say(tbFsUseIpResult, "", null);
			await RunTroubleshooterAsync();
		}

		private async void FsFixHere_Click(object sender, RoutedEventArgs e)
		{
			// Two buttons share this handler, btnFsFixHost on the host panel and btnFsFixHere in
			// the troubleshooter, and the sender decides which text block gets the result.
			var target = ReferenceEquals(sender, btnFsFixHost) ? tbFsFixHostResult : tbFsFixResult;
			btnFsFixHere.IsEnabled = btnFsFixHost.IsEnabled = false;
			Say(target, "Waiting for Windows… approve the administrator prompt if it appears.", null);
			try
			{
				var result = await ZendeRix.cs.LanFileServerDoctor.FixSharingOnThisPcAsync();
				Say(target, (result.Ok ? "✔ " : "✖ ") + result.Message, result.Ok);

				// Re-checks only after a successful fix started from the open troubleshooter, then
				// rewrites the message that the re-check cleared.
				if (result.Ok && pnlFsTrouble.Visibility == Visibility.Visible && ReferenceEquals(target, tbFsFixResult))
				{
					await RunTroubleshooterAsync();
					Say(tbFsFixResult, "✔ " + result.Message, true);
				}
			}
			finally
			{
				btnFsFixHere.IsEnabled = btnFsFixHost.IsEnabled = true;
			}
		}

		private void FsOpenExplorer_Click(object sender, RoutedEventArgs e)
		{
			var path = (SettingsModel._PelbevanSet.FileServerShareRoot ?? "").Trim();
			if (path.Length == 0)
			{
				return;
			}

			try
			{
				// The path is wrapped in quotes so a share path containing spaces reaches Explorer
				// as one argument.
				Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
				Say(tbFsFixResult,
					"File Explorer is opening the share. If Windows asks for a user name and password, " +
					"enter one of the server PC and tick 'Remember my credentials', then click 'Check again'.", null);
			}
			catch (Exception ex)
			{
				Say(tbFsFixResult, "✖ " + ex.Message, false);
			}
		}

		private void ShowHostInfo()
		{
			if (tbFsHostInfo == null)
			{
				return;
			}

			var pc = Environment.MachineName;
			var ips = ZendeRix.cs.LanFileServerDoctor.ThisPcAddresses();
			const string share = "PelbeVanFiles";
			tbFsHostInfo.Text =
				$"This PC's name is {pc}, so the other PCs type \\\\{pc}\\{share}." +
				(ips.Count > 0 ? "\nIf they cannot find it by name, they can use its IP address instead: " +
					string.Join(" or ", ips.Select(ip => $"\\\\{ip}\\{share}")) : "") +
				"\nIf the other PCs still cannot connect, click 'Fix sharing on this PC'.";
		}

		/// <summary>
		/// The steps run in order: test the root, mark sharing enabled, save the settings, then
		/// sync. Nothing is saved or enabled unless the test passes. The status line is refreshed
		/// in finally whichever way this ends.
		/// </summary>
		private async void ApplyFileServer_Click(object sender, RoutedEventArgs e)
		{
			var m = SettingsModel._PelbevanSet;

			btnFsApply.IsEnabled = false;
			try
			{
				// Verify the folder is reachable before switching anything over.
				Say(tbFsApplyResult, "Checking the connection…", null);
				var test = await ZendeRix.cs.LanFileServer.TestAsync(m.FileServerShareRoot);
				if (!test.Ok)
				{
					Say(tbFsApplyResult, "✖ " + test.Message + "\nFix steps 1–2 first.", false);
					return;
				}

				// Trimmed before saving so the stored path carries no stray spaces.
				m.FileServerShareRoot = m.FileServerShareRoot.Trim();
				m.FileServerEnabled = true;

				// Persist and switch the running shop to use the share.
				await ZendeRix.cs.PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(m);

				Say(tbFsApplyResult, "Copying documents… (the first time can take a few minutes)", null);
				// A default token means this sync cannot be cancelled from the page; the returned
				// counts feed the success message.
				var result = await ZendeRix.cs.LanFileServer.SyncAsync(default(System.Threading.CancellationToken));
				if (result.Ok)
				{
					Say(tbFsApplyResult,
						$"✔ Done — {result.Uploaded} files sent to the file server, {result.Downloaded} received. It now stays in step automatically.\nRepeat steps 1–3 on the other PCs ('Connect to another PC').", true);
				}
				else
				{
					Say(tbFsApplyResult, "✖ " + result.Message, false);
				}
			}
			catch (Exception ex)
			{
				Say(tbFsApplyResult, "✖ " + ex.Message, false);
			}
			finally
			{
				btnFsApply.IsEnabled = true;
				RefreshFsStatus();
			}
		}

		/// <summary>
		/// The initial folder is used only if it still exists, and null is returned when the dialog
		/// is cancelled.
		/// </summary>
		private static string PickFolder(string initial)
		{
			var dialog = new OpenFolderDialog
			{
				Title = "Select folder",
				Multiselect = false
			};

			if (!string.IsNullOrWhiteSpace(initial) && System.IO.Directory.Exists(initial))
			{
				dialog.InitialDirectory = initial;
			}

			return dialog.ShowDialog() == true ? dialog.FolderName : null;
		}

		private static Brush Frozen(byte r, byte g, byte b)
		{
			var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
			// Freezing makes the brush immutable, which is what lets the static fields share one
			// instance.
			brush.Freeze();
			return brush;
		}
	}
}
