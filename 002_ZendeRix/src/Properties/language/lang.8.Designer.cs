#pragma warning disable 1591

namespace ZendeRix.Properties.language {
    
    public partial class lang {

        public static string DO_PermCreate {
            get {
                return ResourceManager.GetString("DO_PermCreate", resourceCulture);
            }
        }
        
        public static string DO_PermCancel {
            get {
                return ResourceManager.GetString("DO_PermCancel", resourceCulture);
            }
        }

        public static string TX_DeliveryOrderSetting {
            get {
                return ResourceManager.GetString("TX_DeliveryOrderSetting", resourceCulture);
            }
        }

        public static string TX_DeliveryOrderAppliesTo {
            get {
                return ResourceManager.GetString("TX_DeliveryOrderAppliesTo", resourceCulture);
            }
        }
        public static string TX_DeliveryOrderAppliesToTip {
            get {
                return ResourceManager.GetString("TX_DeliveryOrderAppliesToTip", resourceCulture);
            }
        }
    }
}
