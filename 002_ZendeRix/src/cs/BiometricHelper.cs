// Stand-in for the device side. The ZK (ESSL) biometric attendance device is not rebuilt, and of the
// vendor's zkemkeeper SDK this tree holds only the attendance event delegate (src/zkemkeeper), not the
// device class that connects, reads logs or sends commands. So every call that would talk to a device
// reports that no device answered and hands back nothing read; only the network ping of TESTDEVICES is real.
using System.Net.NetworkInformation;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// The ZK biometric attendance devices set in the settings (hrm_zk_device: one address, or several
    /// separated by ',' or ';'): staff presents, door, clock, user and attendance-log sync.
    /// </summary>
    public static class BiometricHelper
    {
        const string Title = "Biometric device";

        /// <summary>The device addresses from the settings, blanks left out.</summary>
        static List<string> DeviceAddresses(string? addresses = null)
            => (addresses ?? SettingsModel._PelbevanSet?.hrm_zk_device ?? "")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        static string NoDeviceAnswered(string? addresses = null)
        {
            var list = DeviceAddresses(addresses);
            return list.Count == 0 ? "No biometric device is set." : "No biometric device answered (" + string.Join(", ", list) + ").";
        }

        /// <summary>Reloads who is present now from the devices.</summary>
        public static void ReloadStaffPresents() => MessageBox2.GetService().ShowE(NoDeviceAnswered(), Title);

        /// <summary>Opens the office door through the device's door relay.</summary>
        public static void OpenOfficeDoor() => MessageBox2.GetService().ShowE(NoDeviceAnswered(), Title);

        /// <summary>Sets the devices' clocks to this computer's time.</summary>
        public static void SetDeviceTime() => MessageBox2.GetService().ShowE(NoDeviceAnswered(), Title);

        /// <summary>Drops the connections to the devices; none is held, so there is nothing to close.</summary>
        public static void DisconnectAllDevices() => MessageBox2.GetService().ShowS("No biometric device is connected.", Title);

        /// <summary>Pings every device address and tells which answered on the network.</summary>
        public static void TESTDEVICES()
        {
            var list = DeviceAddresses();
            if (list.Count == 0)
            {
                MessageBox2.GetService().ShowE("No biometric device is set.", Title);
                return;
            }
            var lines = new List<string>();
            using var ping = new Ping();
            foreach (var address in list)
            {
                string state;
                try { state = ping.Send(address, 1000).Status == IPStatus.Success ? "answers on the network" : "no answer"; }
                catch (Exception ex) { state = "no answer (" + ex.Message + ")"; }
                lines.Add(address + ": " + state);
            }
            MessageBox2.GetService().Show(string.Join("\n", lines), Title);
        }

        /// <summary>Reads the users enrolled on the devices; no device answers, so none are read.</summary>
        public static Task SyncUsersData()
        {
            MessageBox2.GetService().ShowE(NoDeviceAnswered(), Title);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The attendance punches of the last <paramref name="daysBack"/> days on the devices at
        /// <paramref name="scannedIp"/>, each device read from its entry in <paramref name="deviceLastSync"/>.
        /// No device answers, so the list is empty.
        /// </summary>
        public static List<MachineInfo> GetWorkingBiometricLatestEntries2(string? scannedIp, int daysBack,
            Action<string>? onProgress, Dictionary<string, DateTime>? deviceLastSync)
        {
            onProgress?.Invoke(NoDeviceAnswered(scannedIp));
            return new List<MachineInfo>();
        }

        /// <summary>Clears the attendance logs on the devices and returns how many were cleared: none, as no device answers.</summary>
        public static int ClearAllDeviceLogs() => 0;
    }
}
