using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet
        {
            /// <summary>Seconds between two checks of the tab orders.</summary>
            [ObservableProperty] public partial int TabOrderSec { get; set; } = 10;

            /// <summary>Print template of sales returns ("" = the bill format).</summary>
            [ObservableProperty] public partial string Returnform { get; set; } = "";

            /// <summary>IP address of the ZK biometric attendance device.</summary>
            [ObservableProperty] public partial string hrm_zk_device { get; set; } = "";

            private string? _systemID;
            private string? _systemIDv2;
            private string? _systemIDv3;

            /// <summary>This install's ids (versions 1, 2 and 3). They belong to the machine, so
            /// they are not written to the settings file: the front end's IPelbeVanHelper1 gives
            /// them on first read, and a value set at run time is kept.</summary>
            [Newtonsoft.Json.JsonIgnore]
            public string SystemID { get => _systemID ??= MachineSystemID(1); set => _systemID = value; }

            [Newtonsoft.Json.JsonIgnore]
            public string SystemIDv2 { get => _systemIDv2 ??= MachineSystemID(2); set => _systemIDv2 = value; }

            [Newtonsoft.Json.JsonIgnore]
            public string SystemIDv3 { get => _systemIDv3 ??= MachineSystemID(3); set => _systemIDv3 = value; }

            /// <summary>Returns null while no front end is registered, so a later read asks again.</summary>
            static string? MachineSystemID(int version)
                => PelbeVanHelper2._currentService?.SystemID(version, OperatingSystemPlatform.Windows);

            /// <summary>TSPL SET PEEL / CUTTER / PARTIAL_CUTTER / TEAR values (ON|OFF) of the barcode printer.</summary>
            [Newtonsoft.Json.JsonIgnore] public string BarPeelString => BarPeel ? "ON" : "OFF";
            [Newtonsoft.Json.JsonIgnore] public string BarCutterString => BarCutter ? "ON" : "OFF";
            [Newtonsoft.Json.JsonIgnore] public string BarPartialCutterString => BarPartialCutter ? "ON" : "OFF";
            [Newtonsoft.Json.JsonIgnore] public string BarTearString => BarTear ? "ON" : "OFF";

            /// <summary>The engine chosen by the WhatsappEngine setting; an unknown number is WhatsAppWeb.</summary>
            public WhatsAppEngineType GetWhatsAppEngine()
                => Enum.IsDefined(typeof(WhatsAppEngineType), WhatsappEngine) ? (WhatsAppEngineType)WhatsappEngine : WhatsAppEngineType.WhatsAppWeb;

            /// <summary>
            /// The KOT grouping levels in effect, in order. KotGroupOrder lists level names
            /// separated by commas (e.g. "Printer,Category"); unknown names and repeats are
            /// skipped. When it names none, the two grouping switches decide: Printer when
            /// PrintKOTGroupPrinter is on, then Category when PrintKOTGroupCategory is on.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public List<KotRoutingLevel> KotGroupOrderEffective
            {
                get
                {
                    var levels = new List<KotRoutingLevel>();
                    foreach (var part in (KotGroupOrder ?? "").Split(new[] { ',', ';', '|', '>' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        if (Enum.TryParse(part, true, out KotRoutingLevel level) && Enum.IsDefined(level) && !levels.Contains(level))
                            levels.Add(level);
                    }
                    if (levels.Count > 0) return levels;
                    if (PrintKOTGroupPrinter) levels.Add(KotRoutingLevel.Printer);
                    if (PrintKOTGroupCategory) levels.Add(KotRoutingLevel.Category);
                    return levels;
                }
            }
        }
    }
}
