namespace ZendeRix.Properties.language {
    public partial class lang {

        public static string TX_Desc_1042 {
            get {
                return ResourceManager.GetString("TX_Desc_1042", resourceCulture);
            }
        }
        
        public static string TX_Desc_1047 {
            get {
                return ResourceManager.GetString("TX_Desc_1047", resourceCulture);
            }
        }
        
        public static string TX_Desc_1049 {
            get {
                return ResourceManager.GetString("TX_Desc_1049", resourceCulture);
            }
        }
        
        public static string TX_Desc_1050 {
            get {
                return ResourceManager.GetString("TX_Desc_1050", resourceCulture);
            }
        }
        
        public static string TX_Desc_10500 {
            get {
                return ResourceManager.GetString("TX_Desc_10500", resourceCulture);
            }
        }
        
        public static string TX_Desc_1055 {
            get {
                return ResourceManager.GetString("TX_Desc_1055", resourceCulture);
            }
        }
        
        public static string TX_Desc_10550 {
            get {
                return ResourceManager.GetString("TX_Desc_10550", resourceCulture);
            }
        }
        
        public static string TX_Desc_1060 {
            get {
                return ResourceManager.GetString("TX_Desc_1060", resourceCulture);
            }
        }
        
        public static string TX_Desc_10600 {
            get {
                return ResourceManager.GetString("TX_Desc_10600", resourceCulture);
            }
        }
        
        public static string TX_Desc_10620 {
            get {
                return ResourceManager.GetString("TX_Desc_10620", resourceCulture);
            }
        }
        
        public static string TX_Desc_10640 {
            get {
                return ResourceManager.GetString("TX_Desc_10640", resourceCulture);
            }
        }
        
        public static string TX_Desc_10650 {
            get {
                return ResourceManager.GetString("TX_Desc_10650", resourceCulture);
            }
        }
        
        public static string TX_Desc_10660 {
            get {
                return ResourceManager.GetString("TX_Desc_10660", resourceCulture);
            }
        }
        
        public static string TX_Desc_10670 {
            get {
                return ResourceManager.GetString("TX_Desc_10670", resourceCulture);
            }
        }
        
        public static string TX_Desc_10680 {
            get {
                return ResourceManager.GetString("TX_Desc_10680", resourceCulture);
            }
        }
        
        public static string TX_Desc_10700 {
            get {
                return ResourceManager.GetString("TX_Desc_10700", resourceCulture);
            }
        }
        
        public static string TX_Desc_10720 {
            get {
                return ResourceManager.GetString("TX_Desc_10720", resourceCulture);
            }
        }
        
        public static string TX_Desc_10750 {
            get {
                return ResourceManager.GetString("TX_Desc_10750", resourceCulture);
            }
        }
        
        public static string TX_Desc_10800 {
            get {
                return ResourceManager.GetString("TX_Desc_10800", resourceCulture);
            }
        }
        
        public static string TX_Desc_1090 {
            get {
                return ResourceManager.GetString("TX_Desc_1090", resourceCulture);
            }
        }
        
        public static string TX_Desc_1100 {
            get {
                return ResourceManager.GetString("TX_Desc_1100", resourceCulture);
            }
        }
        
        public static string TX_Desc_11004 {
            get {
                return ResourceManager.GetString("TX_Desc_11004", resourceCulture);
            }
        }
        
        public static string TX_Desc_11008 {
            get {
                return ResourceManager.GetString("TX_Desc_11008", resourceCulture);
            }
        }
        
        public static string TX_Desc_1125 {
            get {
                return ResourceManager.GetString("TX_Desc_1125", resourceCulture);
            }
        }
        
        public static string TX_Desc_1130 {
            get {
                return ResourceManager.GetString("TX_Desc_1130", resourceCulture);
            }
        }
        
        public static string TX_Desc_1150 {
            get {
                return ResourceManager.GetString("TX_Desc_1150", resourceCulture);
            }
        }
        
        public static string TX_Desc_1160 {
            get {
                return ResourceManager.GetString("TX_Desc_1160", resourceCulture);
            }
        }
        
        public static string TX_Desc_1180 {
            get {
                return ResourceManager.GetString("TX_Desc_1180", resourceCulture);
            }
        }
        
        public static string TX_Desc_1190 {
            get {
                return ResourceManager.GetString("TX_Desc_1190", resourceCulture);
            }
        }
        
        public static string TX_Desc_1200 {
            get {
                return ResourceManager.GetString("TX_Desc_1200", resourceCulture);
            }
        }
        
        public static string TX_Desc_1215 {
            get {
                return ResourceManager.GetString("TX_Desc_1215", resourceCulture);
            }
        }
        
        public static string TX_Desc_1220 {
            get {
                return ResourceManager.GetString("TX_Desc_1220", resourceCulture);
            }
        }
        
        public static string TX_Desc_1225 {
            get {
                return ResourceManager.GetString("TX_Desc_1225", resourceCulture);
            }
        }
        
        public static string TX_Desc_2010 {
            get {
                return ResourceManager.GetString("TX_Desc_2010", resourceCulture);
            }
        }
        
        public static string TX_Desc_2020 {
            get {
                return ResourceManager.GetString("TX_Desc_2020", resourceCulture);
            }
        }
        
        public static string TX_Desc_2030 {
            get {
                return ResourceManager.GetString("TX_Desc_2030", resourceCulture);
            }
        }
        
        public static string TX_Desc_2040 {
            get {
                return ResourceManager.GetString("TX_Desc_2040", resourceCulture);
            }
        }
        
        public static string TX_Desc_2050 {
            get {
                return ResourceManager.GetString("TX_Desc_2050", resourceCulture);
            }
        }
        
        public static string TX_Desc_2080 {
            get {
                return ResourceManager.GetString("TX_Desc_2080", resourceCulture);
            }
        }
        
        public static string TX_Desc_2120 {
            get {
                return ResourceManager.GetString("TX_Desc_2120", resourceCulture);
            }
        }
        
        public static string TX_Desc_2130 {
            get {
                return ResourceManager.GetString("TX_Desc_2130", resourceCulture);
            }
        }
        
        public static string TX_Desc_2131 {
            get {
                return ResourceManager.GetString("TX_Desc_2131", resourceCulture);
            }
        }
        
        public static string TX_Desc_2133 {
            get {
                return ResourceManager.GetString("TX_Desc_2133", resourceCulture);
            }
        }
        
        public static string TX_Desc_2140 {
            get {
                return ResourceManager.GetString("TX_Desc_2140", resourceCulture);
            }
        }
        
        public static string TX_Desc_2148 {
            get {
                return ResourceManager.GetString("TX_Desc_2148", resourceCulture);
            }
        }
        
        public static string TX_Desc_2150 {
            get {
                return ResourceManager.GetString("TX_Desc_2150", resourceCulture);
            }
        }
        
        public static string TX_Desc_2160 {
            get {
                return ResourceManager.GetString("TX_Desc_2160", resourceCulture);
            }
        }
        
        public static string TX_Desc_2170 {
            get {
                return ResourceManager.GetString("TX_Desc_2170", resourceCulture);
            }
        }
        
        public static string TX_Desc_2175 {
            get {
                return ResourceManager.GetString("TX_Desc_2175", resourceCulture);
            }
        }
        
        public static string TX_Desc_2180 {
            get {
                return ResourceManager.GetString("TX_Desc_2180", resourceCulture);
            }
        }
        
        public static string TX_Desc_2185 {
            get {
                return ResourceManager.GetString("TX_Desc_2185", resourceCulture);
            }
        }
        
        public static string TX_Desc_2190 {
            get {
                return ResourceManager.GetString("TX_Desc_2190", resourceCulture);
            }
        }
        
        public static string TX_Desc_2210 {
            get {
                return ResourceManager.GetString("TX_Desc_2210", resourceCulture);
            }
        }
        
        public static string TX_Desc_2212 {
            get {
                return ResourceManager.GetString("TX_Desc_2212", resourceCulture);
            }
        }
        
        public static string TX_Desc_2215 {
            get {
                return ResourceManager.GetString("TX_Desc_2215", resourceCulture);
            }
        }
        
        public static string TX_Desc_2220 {
            get {
                return ResourceManager.GetString("TX_Desc_2220", resourceCulture);
            }
        }
        
        public static string TX_Desc_2275 {
            get {
                return ResourceManager.GetString("TX_Desc_2275", resourceCulture);
            }
        }
        
        public static string TX_Desc_2300 {
            get {
                return ResourceManager.GetString("TX_Desc_2300", resourceCulture);
            }
        }
        
        public static string TX_Desc_2400 {
            get {
                return ResourceManager.GetString("TX_Desc_2400", resourceCulture);
            }
        }
        
        public static string TX_Desc_2410 {
            get {
                return ResourceManager.GetString("TX_Desc_2410", resourceCulture);
            }
        }
        
        public static string TX_Desc_2420 {
            get {
                return ResourceManager.GetString("TX_Desc_2420", resourceCulture);
            }
        }
        
        public static string TX_Desc_2500 {
            get {
                return ResourceManager.GetString("TX_Desc_2500", resourceCulture);
            }
        }
        
        public static string TX_Desc_2510 {
            get {
                return ResourceManager.GetString("TX_Desc_2510", resourceCulture);
            }
        }
        
        public static string TX_Desc_2520 {
            get {
                return ResourceManager.GetString("TX_Desc_2520", resourceCulture);
            }
        }
        
        public static string TX_Desc_2530 {
            get {
                return ResourceManager.GetString("TX_Desc_2530", resourceCulture);
            }
        }
        
        public static string TX_Desc_2540 {
            get {
                return ResourceManager.GetString("TX_Desc_2540", resourceCulture);
            }
        }
        
        public static string TX_Desc_2550 {
            get {
                return ResourceManager.GetString("TX_Desc_2550", resourceCulture);
            }
        }
        
        public static string TX_Desc_2560 {
            get {
                return ResourceManager.GetString("TX_Desc_2560", resourceCulture);
            }
        }
        
        public static string TX_Desc_2565 {
            get {
                return ResourceManager.GetString("TX_Desc_2565", resourceCulture);
            }
        }
        
        public static string TX_Desc_3001 {
            get {
                return ResourceManager.GetString("TX_Desc_3001", resourceCulture);
            }
        }
        
        public static string TX_Desc_3010 {
            get {
                return ResourceManager.GetString("TX_Desc_3010", resourceCulture);
            }
        }
        
        public static string TX_Desc_3020 {
            get {
                return ResourceManager.GetString("TX_Desc_3020", resourceCulture);
            }
        }
        
        public static string TX_Desc_3030 {
            get {
                return ResourceManager.GetString("TX_Desc_3030", resourceCulture);
            }
        }
        
        public static string TX_Desc_3040 {
            get {
                return ResourceManager.GetString("TX_Desc_3040", resourceCulture);
            }
        }
        
        public static string TX_Desc_3050 {
            get {
                return ResourceManager.GetString("TX_Desc_3050", resourceCulture);
            }
        }
        
        public static string TX_Desc_3060 {
            get {
                return ResourceManager.GetString("TX_Desc_3060", resourceCulture);
            }
        }
        
        public static string TX_Desc_3070 {
            get {
                return ResourceManager.GetString("TX_Desc_3070", resourceCulture);
            }
        }
        
        public static string TX_Desc_3110 {
            get {
                return ResourceManager.GetString("TX_Desc_3110", resourceCulture);
            }
        }
        
        public static string TX_Desc_3120 {
            get {
                return ResourceManager.GetString("TX_Desc_3120", resourceCulture);
            }
        }
        
        public static string TX_Desc_3130 {
            get {
                return ResourceManager.GetString("TX_Desc_3130", resourceCulture);
            }
        }
        
        public static string TX_Desc_3140 {
            get {
                return ResourceManager.GetString("TX_Desc_3140", resourceCulture);
            }
        }
        
        public static string TX_Desc_3150 {
            get {
                return ResourceManager.GetString("TX_Desc_3150", resourceCulture);
            }
        }
        
        public static string TX_Desc_3200 {
            get {
                return ResourceManager.GetString("TX_Desc_3200", resourceCulture);
            }
        }
        
        public static string TX_Desc_3250 {
            get {
                return ResourceManager.GetString("TX_Desc_3250", resourceCulture);
            }
        }
        
        public static string TX_Desc_3253 {
            get {
                return ResourceManager.GetString("TX_Desc_3253", resourceCulture);
            }
        }
        
        public static string TX_Desc_3260 {
            get {
                return ResourceManager.GetString("TX_Desc_3260", resourceCulture);
            }
        }
        
        public static string TX_Desc_3300 {
            get {
                return ResourceManager.GetString("TX_Desc_3300", resourceCulture);
            }
        }
        
        public static string TX_Desc_3310 {
            get {
                return ResourceManager.GetString("TX_Desc_3310", resourceCulture);
            }
        }
        
        public static string TX_Desc_3320 {
            get {
                return ResourceManager.GetString("TX_Desc_3320", resourceCulture);
            }
        }
        
        public static string TX_Desc_3350 {
            get {
                return ResourceManager.GetString("TX_Desc_3350", resourceCulture);
            }
        }
        
        public static string TX_Desc_3360 {
            get {
                return ResourceManager.GetString("TX_Desc_3360", resourceCulture);
            }
        }
        
        public static string TX_Desc_3370 {
            get {
                return ResourceManager.GetString("TX_Desc_3370", resourceCulture);
            }
        }
        
        public static string TX_Desc_3380 {
            get {
                return ResourceManager.GetString("TX_Desc_3380", resourceCulture);
            }
        }
        
        public static string TX_Desc_3400 {
            get {
                return ResourceManager.GetString("TX_Desc_3400", resourceCulture);
            }
        }
        
        public static string TX_Desc_3410 {
            get {
                return ResourceManager.GetString("TX_Desc_3410", resourceCulture);
            }
        }
        
        public static string TX_Desc_4000 {
            get {
                return ResourceManager.GetString("TX_Desc_4000", resourceCulture);
            }
        }
        
        public static string TX_Desc_4001 {
            get {
                return ResourceManager.GetString("TX_Desc_4001", resourceCulture);
            }
        }
        
        public static string TX_Desc_4005 {
            get {
                return ResourceManager.GetString("TX_Desc_4005", resourceCulture);
            }
        }
        
        public static string TX_Desc_4010 {
            get {
                return ResourceManager.GetString("TX_Desc_4010", resourceCulture);
            }
        }
        
        public static string TX_Desc_4015 {
            get {
                return ResourceManager.GetString("TX_Desc_4015", resourceCulture);
            }
        }
        
        public static string TX_Desc_4020 {
            get {
                return ResourceManager.GetString("TX_Desc_4020", resourceCulture);
            }
        }
        
        public static string TX_Desc_4101 {
            get {
                return ResourceManager.GetString("TX_Desc_4101", resourceCulture);
            }
        }
        
        public static string TX_Desc_4110 {
            get {
                return ResourceManager.GetString("TX_Desc_4110", resourceCulture);
            }
        }
        
        public static string TX_Desc_4120 {
            get {
                return ResourceManager.GetString("TX_Desc_4120", resourceCulture);
            }
        }
        
        public static string TX_Desc_4130 {
            get {
                return ResourceManager.GetString("TX_Desc_4130", resourceCulture);
            }
        }
        
        public static string TX_Desc_4140 {
            get {
                return ResourceManager.GetString("TX_Desc_4140", resourceCulture);
            }
        }
        
        public static string TX_Desc_4170 {
            get {
                return ResourceManager.GetString("TX_Desc_4170", resourceCulture);
            }
        }
        
        public static string TX_Desc_4180 {
            get {
                return ResourceManager.GetString("TX_Desc_4180", resourceCulture);
            }
        }
        
        public static string TX_Desc_4200 {
            get {
                return ResourceManager.GetString("TX_Desc_4200", resourceCulture);
            }
        }
        
        public static string TX_Desc_4299 {
            get {
                return ResourceManager.GetString("TX_Desc_4299", resourceCulture);
            }
        }
        
        public static string TX_Desc_4300 {
            get {
                return ResourceManager.GetString("TX_Desc_4300", resourceCulture);
            }
        }
        
        public static string TX_Desc_4305 {
            get {
                return ResourceManager.GetString("TX_Desc_4305", resourceCulture);
            }
        }
        
        public static string TX_Desc_4306 {
            get {
                return ResourceManager.GetString("TX_Desc_4306", resourceCulture);
            }
        }
        
        public static string TX_Desc_4330 {
            get {
                return ResourceManager.GetString("TX_Desc_4330", resourceCulture);
            }
        }
        
        public static string TX_Desc_4335 {
            get {
                return ResourceManager.GetString("TX_Desc_4335", resourceCulture);
            }
        }
        
        public static string TX_Desc_4336 {
            get {
                return ResourceManager.GetString("TX_Desc_4336", resourceCulture);
            }
        }
        
        public static string TX_Desc_4338 {
            get {
                return ResourceManager.GetString("TX_Desc_4338", resourceCulture);
            }
        }
        
        public static string TX_Desc_4340 {
            get {
                return ResourceManager.GetString("TX_Desc_4340", resourceCulture);
            }
        }
        
        public static string TX_Desc_4343 {
            get {
                return ResourceManager.GetString("TX_Desc_4343", resourceCulture);
            }
        }
        
        public static string TX_Desc_4345 {
            get {
                return ResourceManager.GetString("TX_Desc_4345", resourceCulture);
            }
        }
        
        public static string TX_Desc_4360 {
            get {
                return ResourceManager.GetString("TX_Desc_4360", resourceCulture);
            }
        }
        
        public static string TX_Desc_4365 {
            get {
                return ResourceManager.GetString("TX_Desc_4365", resourceCulture);
            }
        }
        
        public static string TX_Desc_4370 {
            get {
                return ResourceManager.GetString("TX_Desc_4370", resourceCulture);
            }
        }
        
        public static string TX_Desc_4375 {
            get {
                return ResourceManager.GetString("TX_Desc_4375", resourceCulture);
            }
        }
        
        public static string TX_Desc_4376 {
            get {
                return ResourceManager.GetString("TX_Desc_4376", resourceCulture);
            }
        }
        
        public static string TX_Desc_4450 {
            get {
                return ResourceManager.GetString("TX_Desc_4450", resourceCulture);
            }
        }
        
        public static string TX_Desc_4460 {
            get {
                return ResourceManager.GetString("TX_Desc_4460", resourceCulture);
            }
        }
        
        public static string TX_Desc_4470 {
            get {
                return ResourceManager.GetString("TX_Desc_4470", resourceCulture);
            }
        }
        
        public static string TX_Desc_4480 {
            get {
                return ResourceManager.GetString("TX_Desc_4480", resourceCulture);
            }
        }
        
        public static string TX_Desc_4485 {
            get {
                return ResourceManager.GetString("TX_Desc_4485", resourceCulture);
            }
        }
        
        public static string TX_Desc_4490 {
            get {
                return ResourceManager.GetString("TX_Desc_4490", resourceCulture);
            }
        }
        
        public static string TX_Desc_4905 {
            get {
                return ResourceManager.GetString("TX_Desc_4905", resourceCulture);
            }
        }
        
        public static string TX_Desc_4908 {
            get {
                return ResourceManager.GetString("TX_Desc_4908", resourceCulture);
            }
        }
        
        public static string TX_Desc_5690 {
            get {
                return ResourceManager.GetString("TX_Desc_5690", resourceCulture);
            }
        }
        
        public static string TX_Desc_6010 {
            get {
                return ResourceManager.GetString("TX_Desc_6010", resourceCulture);
            }
        }
        
        public static string TX_Desc_6020 {
            get {
                return ResourceManager.GetString("TX_Desc_6020", resourceCulture);
            }
        }
        
        public static string TX_Desc_6030 {
            get {
                return ResourceManager.GetString("TX_Desc_6030", resourceCulture);
            }
        }
        
        public static string TX_Desc_7010 {
            get {
                return ResourceManager.GetString("TX_Desc_7010", resourceCulture);
            }
        }
        
        public static string TX_Desc_7020 {
            get {
                return ResourceManager.GetString("TX_Desc_7020", resourceCulture);
            }
        }
        
        public static string TX_Desc_7050 {
            get {
                return ResourceManager.GetString("TX_Desc_7050", resourceCulture);
            }
        }
        
        public static string TX_Desc_7080 {
            get {
                return ResourceManager.GetString("TX_Desc_7080", resourceCulture);
            }
        }
        
        public static string TX_Desc_7100 {
            get {
                return ResourceManager.GetString("TX_Desc_7100", resourceCulture);
            }
        }
        
        public static string TX_Desc_7200 {
            get {
                return ResourceManager.GetString("TX_Desc_7200", resourceCulture);
            }
        }
        
        public static string TX_Desc_7210 {
            get {
                return ResourceManager.GetString("TX_Desc_7210", resourceCulture);
            }
        }
        
        public static string TX_Desc_7230 {
            get {
                return ResourceManager.GetString("TX_Desc_7230", resourceCulture);
            }
        }
        
        public static string TX_Desc_7232 {
            get {
                return ResourceManager.GetString("TX_Desc_7232", resourceCulture);
            }
        }
        
        public static string TX_Desc_8010 {
            get {
                return ResourceManager.GetString("TX_Desc_8010", resourceCulture);
            }
        }
        
        public static string TX_Desc_8020 {
            get {
                return ResourceManager.GetString("TX_Desc_8020", resourceCulture);
            }
        }
        
        public static string TX_Desc_8030 {
            get {
                return ResourceManager.GetString("TX_Desc_8030", resourceCulture);
            }
        }
        
        public static string TX_Desc_8035 {
            get {
                return ResourceManager.GetString("TX_Desc_8035", resourceCulture);
            }
        }
        
        public static string TX_Desc_8040 {
            get {
                return ResourceManager.GetString("TX_Desc_8040", resourceCulture);
            }
        }
        
        public static string TX_Desc_8050 {
            get {
                return ResourceManager.GetString("TX_Desc_8050", resourceCulture);
            }
        }
        
        public static string TX_Desc_8070 {
            get {
                return ResourceManager.GetString("TX_Desc_8070", resourceCulture);
            }
        }
        
        public static string TX_Desc_8090 {
            get {
                return ResourceManager.GetString("TX_Desc_8090", resourceCulture);
            }
        }
        
        public static string TX_Desc_8100 {
            get {
                return ResourceManager.GetString("TX_Desc_8100", resourceCulture);
            }
        }
        
        public static string TX_Desc_8150 {
            get {
                return ResourceManager.GetString("TX_Desc_8150", resourceCulture);
            }
        }
        
        public static string TX_Desc_8200 {
            get {
                return ResourceManager.GetString("TX_Desc_8200", resourceCulture);
            }
        }
        
        public static string TX_Desc_8250 {
            get {
                return ResourceManager.GetString("TX_Desc_8250", resourceCulture);
            }
        }
        
        public static string TX_Desc_8260 {
            get {
                return ResourceManager.GetString("TX_Desc_8260", resourceCulture);
            }
        }
        
        public static string TX_Desc_8265 {
            get {
                return ResourceManager.GetString("TX_Desc_8265", resourceCulture);
            }
        }
        
        public static string TX_Desc_8270 {
            get {
                return ResourceManager.GetString("TX_Desc_8270", resourceCulture);
            }
        }
        
        public static string TX_Description {
            get {
                return ResourceManager.GetString("TX_Description", resourceCulture);
            }
        }
        
        public static string TX_DesignPrintTemplates {
            get {
                return ResourceManager.GetString("TX_DesignPrintTemplates", resourceCulture);
            }
        }
        
        public static string TX_DetailedSummaryOfProducts {
            get {
                return ResourceManager.GetString("TX_DetailedSummaryOfProducts", resourceCulture);
            }
        }
        
        public static string TX_DetailedViewOfOrderedProducts {
            get {
                return ResourceManager.GetString("TX_DetailedViewOfOrderedProducts", resourceCulture);
            }
        }
        
        public static string TX_Details {
            get {
                return ResourceManager.GetString("TX_Details", resourceCulture);
            }
        }
        
        public static string TX_DeveloperExperimentation {
            get {
                return ResourceManager.GetString("TX_DeveloperExperimentation", resourceCulture);
            }
        }
        
        public static string TX_DeviceName {
            get {
                return ResourceManager.GetString("TX_DeviceName", resourceCulture);
            }
        }
        
        public static string TX_Difference {
            get {
                return ResourceManager.GetString("TX_Difference", resourceCulture);
            }
        }
        
        public static string TX_Dimentions {
            get {
                return ResourceManager.GetString("TX_Dimentions", resourceCulture);
            }
        }
        
        public static string TX_DirectExpense {
            get {
                return ResourceManager.GetString("TX_DirectExpense", resourceCulture);
            }
        }
        
        public static string TX_DirectIncome {
            get {
                return ResourceManager.GetString("TX_DirectIncome", resourceCulture);
            }
        }
        
        public static string TX_Disable {
            get {
                return ResourceManager.GetString("TX_Disable", resourceCulture);
            }
        }
        
        public static string TX_Disabled {
            get {
                return ResourceManager.GetString("TX_Disabled", resourceCulture);
            }
        }
        
        public static string TX_DisabledBy {
            get {
                return ResourceManager.GetString("TX_DisabledBy", resourceCulture);
            }
        }
        
        public static string TX_DisabledItems {
            get {
                return ResourceManager.GetString("TX_DisabledItems", resourceCulture);
            }
        }
        
        public static string TX_DisabledOn {
            get {
                return ResourceManager.GetString("TX_DisabledOn", resourceCulture);
            }
        }
        
        public static string TX_Disc {
            get {
                return ResourceManager.GetString("TX_Disc", resourceCulture);
            }
        }
        
        public static string TX_Disc_2 {
            get {
                return ResourceManager.GetString("TX_Disc_2", resourceCulture);
            }
        }
        
        public static string TX_Discard {
            get {
                return ResourceManager.GetString("TX_Discard", resourceCulture);
            }
        }
        
        public static string TX_Discount {
            get {
                return ResourceManager.GetString("TX_Discount", resourceCulture);
            }
        }
        
        public static string TX_Discount_2 {
            get {
                return ResourceManager.GetString("TX_Discount_2", resourceCulture);
            }
        }
        
        public static string TX_Discount_3 {
            get {
                return ResourceManager.GetString("TX_Discount_3", resourceCulture);
            }
        }
        
        public static string TX_DiscountBy {
            get {
                return ResourceManager.GetString("TX_DiscountBy", resourceCulture);
            }
        }
        
        public static string TX_DiscountType {
            get {
                return ResourceManager.GetString("TX_DiscountType", resourceCulture);
            }
        }
        
        public static string TX_DiscountValue {
            get {
                return ResourceManager.GetString("TX_DiscountValue", resourceCulture);
            }
        }
        
        public static string TX_DispatchDetails {
            get {
                return ResourceManager.GetString("TX_DispatchDetails", resourceCulture);
            }
        }
        
        public static string TX_DMG1234 {
            get {
                return ResourceManager.GetString("TX_DMG1234", resourceCulture);
            }
        }
        
        public static string TX_DN1234 {
            get {
                return ResourceManager.GetString("TX_DN1234", resourceCulture);
            }
        }
        
        public static string TX_DOBColon {
            get {
                return ResourceManager.GetString("TX_DOBColon", resourceCulture);
            }
        }
        
        public static string TX_DocumentType {
            get {
                return ResourceManager.GetString("TX_DocumentType", resourceCulture);
            }
        }
        
        public static string TX_Done {
            get {
                return ResourceManager.GetString("TX_Done", resourceCulture);
            }
        }
        
        public static string TX_DontopentableselectionDescription {
            get {
                return ResourceManager.GetString("TX_DontopentableselectionDescription", resourceCulture);
            }
        }
        
        public static string TX_DoubleClickToOpenCards {
            get {
                return ResourceManager.GetString("TX_DoubleClickToOpenCards", resourceCulture);
            }
        }
        
        public static string TX_Dr {
            get {
                return ResourceManager.GetString("TX_Dr", resourceCulture);
            }
        }
        
        public static string TX_DragLeadsAcrossStagesToTrackYourSalesFlow {
            get {
                return ResourceManager.GetString("TX_DragLeadsAcrossStagesToTrackYourSalesFlow", resourceCulture);
            }
        }
        
        public static string TX_DropOrAddANewLead {
            get {
                return ResourceManager.GetString("TX_DropOrAddANewLead", resourceCulture);
            }
        }
        
        public static string TX_Due {
            get {
                return ResourceManager.GetString("TX_Due", resourceCulture);
            }
        }
        
        public static string TX_Due_2 {
            get {
                return ResourceManager.GetString("TX_Due_2", resourceCulture);
            }
        }
        
        public static string TX_Due_3 {
            get {
                return ResourceManager.GetString("TX_Due_3", resourceCulture);
            }
        }
        
        public static string TX_DueCredit {
            get {
                return ResourceManager.GetString("TX_DueCredit", resourceCulture);
            }
        }
        
        public static string TX_DuplicateLayer {
            get {
                return ResourceManager.GetString("TX_DuplicateLayer", resourceCulture);
            }
        }
        
        public static string TX_DuplicateLeads {
            get {
                return ResourceManager.GetString("TX_DuplicateLeads", resourceCulture);
            }
        }
        
        public static string TX_DuplicateSupplier {
            get {
                return ResourceManager.GetString("TX_DuplicateSupplier", resourceCulture);
            }
        }
        
        public static string TX_Dynamic {
            get {
                return ResourceManager.GetString("TX_Dynamic", resourceCulture);
            }
        }
        
        public static string TX_DynamicText {
            get {
                return ResourceManager.GetString("TX_DynamicText", resourceCulture);
            }
        }
        
        public static string TX_EachCustomerCanBelongToOneGroupPickFromTheDropd {
            get {
                return ResourceManager.GetString("TX_EachCustomerCanBelongToOneGroupPickFromTheDropd", resourceCulture);
            }
        }
        
        public static string TX_EarlyBirdDescription {
            get {
                return ResourceManager.GetString("TX_EarlyBirdDescription", resourceCulture);
            }
        }
        
        public static string TX_Earnings {
            get {
                return ResourceManager.GetString("TX_Earnings", resourceCulture);
            }
        }
        
        public static string TX_EcommerceMarketplaces {
            get {
                return ResourceManager.GetString("TX_EcommerceMarketplaces", resourceCulture);
            }
        }
        
        public static string TX_Ecwid {
            get {
                return ResourceManager.GetString("TX_Ecwid", resourceCulture);
            }
        }
        
        public static string TX_Edit {
            get {
                return ResourceManager.GetString("TX_Edit", resourceCulture);
            }
        }
        
        public static string TX_EditAttendance {
            get {
                return ResourceManager.GetString("TX_EditAttendance", resourceCulture);
            }
        }
        
        public static string TX_Edited {
            get {
                return ResourceManager.GetString("TX_Edited", resourceCulture);
            }
        }
        
        public static string TX_EditingExistingLead {
            get {
                return ResourceManager.GetString("TX_EditingExistingLead", resourceCulture);
            }
        }
        
        public static string TX_EditOffer {
            get {
                return ResourceManager.GetString("TX_EditOffer", resourceCulture);
            }
        }
        
        public static string TX_EInvoicingCompliance {
            get {
                return ResourceManager.GetString("TX_EInvoicingCompliance", resourceCulture);
            }
        }
        
        public static string TX_Email {
            get {
                return ResourceManager.GetString("TX_Email", resourceCulture);
            }
        }
        
        public static string TX_Email_2 {
            get {
                return ResourceManager.GetString("TX_Email_2", resourceCulture);
            }
        }
        
        public static string TX_EmailColon {
            get {
                return ResourceManager.GetString("TX_EmailColon", resourceCulture);
            }
        }
        
        public static string TX_EmailGreetingsBody {
            get {
                return ResourceManager.GetString("TX_EmailGreetingsBody", resourceCulture);
            }
        }
        
        public static string TX_EmailSMTP {
            get {
                return ResourceManager.GetString("TX_EmailSMTP", resourceCulture);
            }
        }
        
        public static string TX_Employee {
            get {
                return ResourceManager.GetString("TX_Employee", resourceCulture);
            }
        }
        
        public static string TX_EmployeeID {
            get {
                return ResourceManager.GetString("TX_EmployeeID", resourceCulture);
            }
        }
        
        public static string TX_EmployeeList {
            get {
                return ResourceManager.GetString("TX_EmployeeList", resourceCulture);
            }
        }
        
        public static string TX_EmployeeProfile {
            get {
                return ResourceManager.GetString("TX_EmployeeProfile", resourceCulture);
            }
        }
        
        public static string TX_EmployeeStatus {
            get {
                return ResourceManager.GetString("TX_EmployeeStatus", resourceCulture);
            }
        }
        
        public static string TX_EmptyExclaim {
            get {
                return ResourceManager.GetString("TX_EmptyExclaim", resourceCulture);
            }
        }
        
        public static string TX_Enable {
            get {
                return ResourceManager.GetString("TX_Enable", resourceCulture);
            }
        }
        
        public static string TX_EnableAttendance {
            get {
                return ResourceManager.GetString("TX_EnableAttendance", resourceCulture);
            }
        }
    }
}
