namespace Xamarin.Localization.Mlaunch {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is an auto-generated code.")]
    public class MLResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Xamarin.Localization.Mlaunch.MLResources", typeof(MLResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        public static string HE0002_A {
            get {
                return ResourceManager.GetString("HE0002_A", resourceCulture);
            }
        }
        
        public static string HE0003 {
            get {
                return ResourceManager.GetString("HE0003", resourceCulture);
            }
        }

        public static string HE0003_A {
            get {
                return ResourceManager.GetString("HE0003_A", resourceCulture);
            }
        }

        public static string HE0003_B {
            get {
                return ResourceManager.GetString("HE0003_B", resourceCulture);
            }
        }
        
        public static string HE0004 {
            get {
                return ResourceManager.GetString("HE0004", resourceCulture);
            }
        }
        
        public static string HE0005 {
            get {
                return ResourceManager.GetString("HE0005", resourceCulture);
            }
        }
        
        public static string HE0005_A {
            get {
                return ResourceManager.GetString("HE0005_A", resourceCulture);
            }
        }
        
        public static string HE0007 {
            get {
                return ResourceManager.GetString("HE0007", resourceCulture);
            }
        }
        
        public static string HE0008 {
            get {
                return ResourceManager.GetString("HE0008", resourceCulture);
            }
        }
        
        public static string HE0009 {
            get {
                return ResourceManager.GetString("HE0009", resourceCulture);
            }
        }
        
        public static string HE0013 {
            get {
                return ResourceManager.GetString("HE0013", resourceCulture);
            }
        }
        
        public static string HE0019 {
            get {
                return ResourceManager.GetString("HE0019", resourceCulture);
            }
        }
        
        public static string HE1800 {
            get {
                return ResourceManager.GetString("HE1800", resourceCulture);
            }
        }
        
        public static string ML0002 {
            get {
                return ResourceManager.GetString("ML0002", resourceCulture);
            }
        }
        
        public static string ML0002_A {
            get {
                return ResourceManager.GetString("ML0002_A", resourceCulture);
            }
        }
        
        public static string ML0007 {
            get {
                return ResourceManager.GetString("ML0007", resourceCulture);
            }
        }
        
        public static string ML0010 {
            get {
                return ResourceManager.GetString("ML0010", resourceCulture);
            }
        }
        
        public static string ML0012 {
            get {
                return ResourceManager.GetString("ML0012", resourceCulture);
            }
        }
        
        public static string ML0014 {
            get {
                return ResourceManager.GetString("ML0014", resourceCulture);
            }
        }
        
        public static string ML0015 {
            get {
                return ResourceManager.GetString("ML0015", resourceCulture);
            }
        }
        
        public static string ML0016 {
            get {
                return ResourceManager.GetString("ML0016", resourceCulture);
            }
        }
        
        public static string ML0017 {
            get {
                return ResourceManager.GetString("ML0017", resourceCulture);
            }
        }
        
        public static string ML0018 {
            get {
                return ResourceManager.GetString("ML0018", resourceCulture);
            }
        }
        
        public static string ML0021 {
            get {
                return ResourceManager.GetString("ML0021", resourceCulture);
            }
        }
        
        public static string ML0024 {
            get {
                return ResourceManager.GetString("ML0024", resourceCulture);
            }
        }
        
        public static string ML0026 {
            get {
                return ResourceManager.GetString("ML0026", resourceCulture);
            }
        }
        
        public static string ML0030 {
            get {
                return ResourceManager.GetString("ML0030", resourceCulture);
            }
        }
        
        public static string ML0032 {
            get {
                return ResourceManager.GetString("ML0032", resourceCulture);
            }
        }
        
        public static string ML0033 {
            get {
                return ResourceManager.GetString("ML0033", resourceCulture);
            }
        }
        
        public static string ML0038 {
            get {
                return ResourceManager.GetString("ML0038", resourceCulture);
            }
        }
        
        public static string ML0040 {
            get {
                return ResourceManager.GetString("ML0040", resourceCulture);
            }
        }
        
        public static string ML0041 {
            get {
                return ResourceManager.GetString("ML0041", resourceCulture);
            }
        }
        
        public static string ML0042 {
            get {
                return ResourceManager.GetString("ML0042", resourceCulture);
            }
        }
        
        public static string ML0044 {
            get {
                return ResourceManager.GetString("ML0044", resourceCulture);
            }
        }
        
        public static string ML0045_B {
            get {
                return ResourceManager.GetString("ML0045_B", resourceCulture);
            }
        }
        
        public static string ML0045_C {
            get {
                return ResourceManager.GetString("ML0045_C", resourceCulture);
            }
        }
        
        public static string ML0045_D {
            get {
                return ResourceManager.GetString("ML0045_D", resourceCulture);
            }
        }
        
        public static string ML0047 {
            get {
                return ResourceManager.GetString("ML0047", resourceCulture);
            }
        }
        
        public static string ML0050 {
            get {
                return ResourceManager.GetString("ML0050", resourceCulture);
            }
        }
        
        public static string ML0051 {
            get {
                return ResourceManager.GetString("ML0051", resourceCulture);
            }
        }
        
        public static string ML0052 {
            get {
                return ResourceManager.GetString("ML0052", resourceCulture);
            }
        }
        
        public static string ML0054 {
            get {
                return ResourceManager.GetString("ML0054", resourceCulture);
            }
        }
        
        public static string ML0055 {
            get {
                return ResourceManager.GetString("ML0055", resourceCulture);
            }
        }
        
        public static string ML0057 {
            get {
                return ResourceManager.GetString("ML0057", resourceCulture);
            }
        }
        
        public static string ML0058 {
            get {
                return ResourceManager.GetString("ML0058", resourceCulture);
            }
        }
        
        public static string ML0059 {
            get {
                return ResourceManager.GetString("ML0059", resourceCulture);
            }
        }
        
        public static string ML0069 {
            get {
                return ResourceManager.GetString("ML0069", resourceCulture);
            }
        }
        
        public static string ML0081 {
            get {
                return ResourceManager.GetString("ML0081", resourceCulture);
            }
        }
        
        public static string ML0100 {
            get {
                return ResourceManager.GetString("ML0100", resourceCulture);
            }
        }
        
        public static string ML1001 {
            get {
                return ResourceManager.GetString("ML1001", resourceCulture);
            }
        }
        
        public static string ML1003 {
            get {
                return ResourceManager.GetString("ML1003", resourceCulture);
            }
        }
        
        public static string ML1004 {
            get {
                return ResourceManager.GetString("ML1004", resourceCulture);
            }
        }
        
        public static string ML1005 {
            get {
                return ResourceManager.GetString("ML1005", resourceCulture);
            }
        }
        
        public static string ML1006 {
            get {
                return ResourceManager.GetString("ML1006", resourceCulture);
            }
        }
        
        public static string ML1007 {
            get {
                return ResourceManager.GetString("ML1007", resourceCulture);
            }
        }
        
        public static string ML1008 {
            get {
                return ResourceManager.GetString("ML1008", resourceCulture);
            }
        }
        
        public static string ML1012 {
            get {
                return ResourceManager.GetString("ML1012", resourceCulture);
            }
        }
        
        public static string ML1018 {
            get {
                return ResourceManager.GetString("ML1018", resourceCulture);
            }
        }
        
        public static string ML1019 {
            get {
                return ResourceManager.GetString("ML1019", resourceCulture);
            }
        }
        
        public static string ML1020 {
            get {
                return ResourceManager.GetString("ML1020", resourceCulture);
            }
        }
        
        public static string ML1023 {
            get {
                return ResourceManager.GetString("ML1023", resourceCulture);
            }
        }
        
        public static string ML1024 {
            get {
                return ResourceManager.GetString("ML1024", resourceCulture);
            }
        }
        
        public static string ML1025 {
            get {
                return ResourceManager.GetString("ML1025", resourceCulture);
            }
        }
        
        public static string ML1026 {
            get {
                return ResourceManager.GetString("ML1026", resourceCulture);
            }
        }
        
        public static string ML1026_A {
            get {
                return ResourceManager.GetString("ML1026_A", resourceCulture);
            }
        }
        
        public static string ML1027 {
            get {
                return ResourceManager.GetString("ML1027", resourceCulture);
            }
        }
        
        public static string ML1028 {
            get {
                return ResourceManager.GetString("ML1028", resourceCulture);
            }
        }
        
        public static string ML1030 {
            get {
                return ResourceManager.GetString("ML1030", resourceCulture);
            }
        }
        
        public static string ML1031 {
            get {
                return ResourceManager.GetString("ML1031", resourceCulture);
            }
        }
        
        public static string ML1031_A {
            get {
                return ResourceManager.GetString("ML1031_A", resourceCulture);
            }
        }
        
        public static string ML1032 {
            get {
                return ResourceManager.GetString("ML1032", resourceCulture);
            }
        }
        
        public static string ML1033 {
            get {
                return ResourceManager.GetString("ML1033", resourceCulture);
            }
        }
        
        public static string ML1033_A {
            get {
                return ResourceManager.GetString("ML1033_A", resourceCulture);
            }
        }
        
        public static string ML1034 {
            get {
                return ResourceManager.GetString("ML1034", resourceCulture);
            }
        }
        
        public static string ML1035 {
            get {
                return ResourceManager.GetString("ML1035", resourceCulture);
            }
        }
        
        public static string ML1036 {
            get {
                return ResourceManager.GetString("ML1036", resourceCulture);
            }
        }
        
        public static string ML1043 {
            get {
                return ResourceManager.GetString("ML1043", resourceCulture);
            }
        }
        
        public static string ML1044 {
            get {
                return ResourceManager.GetString("ML1044", resourceCulture);
            }
        }
        
        public static string ML1045 {
            get {
                return ResourceManager.GetString("ML1045", resourceCulture);
            }
        }
        
        public static string ML1046 {
            get {
                return ResourceManager.GetString("ML1046", resourceCulture);
            }
        }
        
        public static string ML1101 {
            get {
                return ResourceManager.GetString("ML1101", resourceCulture);
            }
        }
        
        public static string ML1102 {
            get {
                return ResourceManager.GetString("ML1102", resourceCulture);
            }
        }
        
        public static string ML1103 {
            get {
                return ResourceManager.GetString("ML1103", resourceCulture);
            }
        }
        
        public static string ML1104 {
            get {
                return ResourceManager.GetString("ML1104", resourceCulture);
            }
        }
        
        public static string ML1105 {
            get {
                return ResourceManager.GetString("ML1105", resourceCulture);
            }
        }
        
        public static string ML1106 {
            get {
                return ResourceManager.GetString("ML1106", resourceCulture);
            }
        }
        
        public static string ML1107 {
            get {
                return ResourceManager.GetString("ML1107", resourceCulture);
            }
        }
        
        public static string ML1109 {
            get {
                return ResourceManager.GetString("ML1109", resourceCulture);
            }
        }
        
        public static string ML1111 {
            get {
                return ResourceManager.GetString("ML1111", resourceCulture);
            }
        }
        
        public static string ML1202 {
            get {
                return ResourceManager.GetString("ML1202", resourceCulture);
            }
        }
        
        public static string ML1203 {
            get {
                return ResourceManager.GetString("ML1203", resourceCulture);
            }
        }
        
        public static string ML1203_A {
            get {
                return ResourceManager.GetString("ML1203_A", resourceCulture);
            }
        }
        
        public static string ML1203_B {
            get {
                return ResourceManager.GetString("ML1203_B", resourceCulture);
            }
        }
        
        public static string ML1204 {
            get {
                return ResourceManager.GetString("ML1204", resourceCulture);
            }
        }
        
        public static string ML1205 {
            get {
                return ResourceManager.GetString("ML1205", resourceCulture);
            }
        }
        
        public static string ML1206 {
            get {
                return ResourceManager.GetString("ML1206", resourceCulture);
            }
        }
        
        public static string ML1207 {
            get {
                return ResourceManager.GetString("ML1207", resourceCulture);
            }
        }
        
        public static string ML1210 {
            get {
                return ResourceManager.GetString("ML1210", resourceCulture);
            }
        }
        
        public static string ML1211 {
            get {
                return ResourceManager.GetString("ML1211", resourceCulture);
            }
        }
        
        public static string ML1212 {
            get {
                return ResourceManager.GetString("ML1212", resourceCulture);
            }
        }
        
        public static string ML1216 {
            get {
                return ResourceManager.GetString("ML1216", resourceCulture);
            }
        }
        
        public static string ML1220 {
            get {
                return ResourceManager.GetString("ML1220", resourceCulture);
            }
        }
        
        public static string ML1221 {
            get {
                return ResourceManager.GetString("ML1221", resourceCulture);
            }
        }
        
        public static string ML1400 {
            get {
                return ResourceManager.GetString("ML1400", resourceCulture);
            }
        }
        
        public static string ML1401 {
            get {
                return ResourceManager.GetString("ML1401", resourceCulture);
            }
        }
        
        public static string ML1402 {
            get {
                return ResourceManager.GetString("ML1402", resourceCulture);
            }
        }

        public static string ML1403 {
            get {
                return ResourceManager.GetString("ML1403", resourceCulture);
            }
        }

        public static string ML1403_A {
            get {
                return ResourceManager.GetString("ML1403_A", resourceCulture);
            }
        }
        
        public static string ML1404 {
            get {
                return ResourceManager.GetString("ML1404", resourceCulture);
            }
        }
        
        public static string ML1404_A {
            get {
                return ResourceManager.GetString("ML1404_A", resourceCulture);
            }
        }
        
        public static string ML1405 {
            get {
                return ResourceManager.GetString("ML1405", resourceCulture);
            }
        }
        
        public static string ML1406 {
            get {
                return ResourceManager.GetString("ML1406", resourceCulture);
            }
        }
        
        public static string ML1801 {
            get {
                return ResourceManager.GetString("ML1801", resourceCulture);
            }
        }
        
        public static string ML1802 {
            get {
                return ResourceManager.GetString("ML1802", resourceCulture);
            }
        }
        
        public static string ML1803 {
            get {
                return ResourceManager.GetString("ML1803", resourceCulture);
            }
        }
        
        public static string ML1804 {
            get {
                return ResourceManager.GetString("ML1804", resourceCulture);
            }
        }
        
        public static string ML1805 {
            get {
                return ResourceManager.GetString("ML1805", resourceCulture);
            }
        }
        
        public static string ML1900 {
            get {
                return ResourceManager.GetString("ML1900", resourceCulture);
            }
        }
        
        public static string ML1901 {
            get {
                return ResourceManager.GetString("ML1901", resourceCulture);
            }
        }
        
        public static string ML1902 {
            get {
                return ResourceManager.GetString("ML1902", resourceCulture);
            }
        }
        
        public static string ML1903 {
            get {
                return ResourceManager.GetString("ML1903", resourceCulture);
            }
        }
        
        public static string ML1904 {
            get {
                return ResourceManager.GetString("ML1904", resourceCulture);
            }
        }
        
        public static string ML1905 {
            get {
                return ResourceManager.GetString("ML1905", resourceCulture);
            }
        }
        
        public static string ML1906 {
            get {
                return ResourceManager.GetString("ML1906", resourceCulture);
            }
        }
        
        public static string ML1907 {
            get {
                return ResourceManager.GetString("ML1907", resourceCulture);
            }
        }
        
        public static string ML1908 {
            get {
                return ResourceManager.GetString("ML1908", resourceCulture);
            }
        }
    }
}
