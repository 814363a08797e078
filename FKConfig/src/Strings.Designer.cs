namespace FKConfig {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Strings() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class: the wizard's shared one.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = frmFKConfig.rmStrings;
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string ConfigWizard {
            get {
                return ResourceManager.GetString("ConfigWizard", resourceCulture);
            }
        }
        
        internal static string CreateDirFailed {
            get {
                return ResourceManager.GetString("CreateDirFailed", resourceCulture);
            }
        }
        
        internal static string CreateShare {
            get {
                return ResourceManager.GetString("CreateShare", resourceCulture);
            }
        }
        
        internal static string CreateShare2 {
            get {
                return ResourceManager.GetString("CreateShare2", resourceCulture);
            }
        }
        
        internal static string CreatedDir {
            get {
                return ResourceManager.GetString("CreatedDir", resourceCulture);
            }
        }
        
        internal static string CreatedDir2 {
            get {
                return ResourceManager.GetString("CreatedDir2", resourceCulture);
            }
        }
        
        internal static string DVDisabled {
            get {
                return ResourceManager.GetString("DVDisabled", resourceCulture);
            }
        }
        
        internal static string DVDisabled2 {
            get {
                return ResourceManager.GetString("DVDisabled2", resourceCulture);
            }
        }
        
        internal static string DVRemoved {
            get {
                return ResourceManager.GetString("DVRemoved", resourceCulture);
            }
        }
        
        internal static string DVRemoved2 {
            get {
                return ResourceManager.GetString("DVRemoved2", resourceCulture);
            }
        }
        
        internal static string DiskIsReadOnly {
            get {
                return ResourceManager.GetString("DiskIsReadOnly", resourceCulture);
            }
        }
        
        internal static string LicenseActivateManual {
            get {
                return ResourceManager.GetString("LicenseActivateManual", resourceCulture);
            }
        }
        
        internal static string LicenseActivate_Failed {
            get {
                return ResourceManager.GetString("LicenseActivate_Failed", resourceCulture);
            }
        }
        
        internal static string LicenseActivate_Failed2 {
            get {
                return ResourceManager.GetString("LicenseActivate_Failed2", resourceCulture);
            }
        }
        
        internal static string LicenseActivate_GenericFailure {
            get {
                return ResourceManager.GetString("LicenseActivate_GenericFailure", resourceCulture);
            }
        }
        
        internal static string LicenseActivating {
            get {
                return ResourceManager.GetString("LicenseActivating", resourceCulture);
            }
        }
        
        internal static string LicenseBadKey {
            get {
                return ResourceManager.GetString("LicenseBadKey", resourceCulture);
            }
        }
        
        internal static string LicenseBadMacKey {
            get {
                return ResourceManager.GetString("LicenseBadMacKey", resourceCulture);
            }
        }
        
        internal static string LicenseEnter {
            get {
                return ResourceManager.GetString("LicenseEnter", resourceCulture);
            }
        }
        
        internal static string LicenseExpired {
            get {
                return ResourceManager.GetString("LicenseExpired", resourceCulture);
            }
        }
        
        internal static string LicenseExpires {
            get {
                return ResourceManager.GetString("LicenseExpires", resourceCulture);
            }
        }
        
        internal static string LicenseFailed {
            get {
                return ResourceManager.GetString("LicenseFailed", resourceCulture);
            }
        }
        
        internal static string LicenseInstalled {
            get {
                return ResourceManager.GetString("LicenseInstalled", resourceCulture);
            }
        }
        
        internal static string LicenseInvalid {
            get {
                return ResourceManager.GetString("LicenseInvalid", resourceCulture);
            }
        }
        
        internal static string LicenseNotActivated {
            get {
                return ResourceManager.GetString("LicenseNotActivated", resourceCulture);
            }
        }
        
        internal static string LicenseNotPro {
            get {
                return ResourceManager.GetString("LicenseNotPro", resourceCulture);
            }
        }
        
        internal static string LicenseOld {
            get {
                return ResourceManager.GetString("LicenseOld", resourceCulture);
            }
        }
        
        internal static string LicenseRegError {
            get {
                return ResourceManager.GetString("LicenseRegError", resourceCulture);
            }
        }
        
        internal static string LicenseRestartFailed {
            get {
                return ResourceManager.GetString("LicenseRestartFailed", resourceCulture);
            }
        }
        
        internal static string LicenseRestartFailed2 {
            get {
                return ResourceManager.GetString("LicenseRestartFailed2", resourceCulture);
            }
        }
        
        internal static string LicenseSaved {
            get {
                return ResourceManager.GetString("LicenseSaved", resourceCulture);
            }
        }
        
        internal static string LicenseSaved2 {
            get {
                return ResourceManager.GetString("LicenseSaved2", resourceCulture);
            }
        }
        
        internal static string LicenseSubtitle {
            get {
                return ResourceManager.GetString("LicenseSubtitle", resourceCulture);
            }
        }
        
        internal static string LicenseTitle {
            get {
                return ResourceManager.GetString("LicenseTitle", resourceCulture);
            }
        }
        
        internal static string MustBeRoot {
            get {
                return ResourceManager.GetString("MustBeRoot", resourceCulture);
            }
        }
        
        internal static string MustBeRoot2 {
            get {
                return ResourceManager.GetString("MustBeRoot2", resourceCulture);
            }
        }
        
        internal static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        internal static string NoACLSupport {
            get {
                return ResourceManager.GetString("NoACLSupport", resourceCulture);
            }
        }
        
        internal static string NoACLSupport2 {
            get {
                return ResourceManager.GetString("NoACLSupport2", resourceCulture);
            }
        }
        
        internal static string NoSpaces {
            get {
                return ResourceManager.GetString("NoSpaces", resourceCulture);
            }
        }
        
        internal static string PC_1 {
            get {
                return ResourceManager.GetString("PC_1", resourceCulture);
            }
        }
        
        internal static string PC_2 {
            get {
                return ResourceManager.GetString("PC_2", resourceCulture);
            }
        }
        
        internal static string PC_3 {
            get {
                return ResourceManager.GetString("PC_3", resourceCulture);
            }
        }
        
        internal static string PanelAskCopy_34_48 {
            get {
                return ResourceManager.GetString("PanelAskCopy_34_48", resourceCulture);
            }
        }
        
        internal static string PanelAskCopy_35_49 {
            get {
                return ResourceManager.GetString("PanelAskCopy_35_49", resourceCulture);
            }
        }
        
        internal static string PanelAskCopy_47_50 {
            get {
                return ResourceManager.GetString("PanelAskCopy_47_50", resourceCulture);
            }
        }
        
        internal static string PanelAskCopy_54_51 {
            get {
                return ResourceManager.GetString("PanelAskCopy_54_51", resourceCulture);
            }
        }
        
        internal static string PanelAskCopy_55_52 {
            get {
                return ResourceManager.GetString("PanelAskCopy_55_52", resourceCulture);
            }
        }
        
        internal static string PanelAskDV_Subtitle {
            get {
                return ResourceManager.GetString("PanelAskDV_Subtitle", resourceCulture);
            }
        }
        
        internal static string PanelAskDV_Title {
            get {
                return ResourceManager.GetString("PanelAskDV_Title", resourceCulture);
            }
        }
        
        internal static string PanelBuildFileList_Subtitle {
            get {
                return ResourceManager.GetString("PanelBuildFileList_Subtitle", resourceCulture);
            }
        }
        
        internal static string PanelBuildFileList_Title {
            get {
                return ResourceManager.GetString("PanelBuildFileList_Title", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_116_109 {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_116_109", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_193_112 {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_193_112", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_433_117 {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_433_117", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_436_118 {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_436_118", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_436_119 {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_436_119", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_516_120 {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_516_120", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_520_121 {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_520_121", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_526_122 {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_526_122", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_533_123 {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_533_123", resourceCulture);
            }
        }
        
        internal static string PanelCopyConfirm_Title {
            get {
                return ResourceManager.GetString("PanelCopyConfirm_Title", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress2_Failed {
            get {
                return ResourceManager.GetString("PanelCopyProgress2_Failed", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress2_Subtitle {
            get {
                return ResourceManager.GetString("PanelCopyProgress2_Subtitle", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress2_Title {
            get {
                return ResourceManager.GetString("PanelCopyProgress2_Title", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress_189_127 {
            get {
                return ResourceManager.GetString("PanelCopyProgress_189_127", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress_189_128 {
            get {
                return ResourceManager.GetString("PanelCopyProgress_189_128", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress_264_133 {
            get {
                return ResourceManager.GetString("PanelCopyProgress_264_133", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress_267_134 {
            get {
                return ResourceManager.GetString("PanelCopyProgress_267_134", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress_357_136 {
            get {
                return ResourceManager.GetString("PanelCopyProgress_357_136", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress_47_124 {
            get {
                return ResourceManager.GetString("PanelCopyProgress_47_124", resourceCulture);
            }
        }
        
        internal static string PanelCopyProgress_48_125 {
            get {
                return ResourceManager.GetString("PanelCopyProgress_48_125", resourceCulture);
            }
        }
        
        internal static string PanelCopySelectDVs_45_161 {
            get {
                return ResourceManager.GetString("PanelCopySelectDVs_45_161", resourceCulture);
            }
        }
        
        internal static string PanelCopySelectDVs_46_162 {
            get {
                return ResourceManager.GetString("PanelCopySelectDVs_46_162", resourceCulture);
            }
        }
        
        internal static string PanelCopySelectDVs_71_163 {
            get {
                return ResourceManager.GetString("PanelCopySelectDVs_71_163", resourceCulture);
            }
        }
        
        internal static string PanelCopySelectDVs_72_164 {
            get {
                return ResourceManager.GetString("PanelCopySelectDVs_72_164", resourceCulture);
            }
        }
        
        internal static string PanelDVConfirm_28_55 {
            get {
                return ResourceManager.GetString("PanelDVConfirm_28_55", resourceCulture);
            }
        }
        
        internal static string PanelDVConfirm_29_56 {
            get {
                return ResourceManager.GetString("PanelDVConfirm_29_56", resourceCulture);
            }
        }
        
        internal static string PanelDVConfirm_78_69 {
            get {
                return ResourceManager.GetString("PanelDVConfirm_78_69", resourceCulture);
            }
        }
        
        internal static string PanelDVConfirm_84_70 {
            get {
                return ResourceManager.GetString("PanelDVConfirm_84_70", resourceCulture);
            }
        }
        
        internal static string PanelDVConfirm_85_71 {
            get {
                return ResourceManager.GetString("PanelDVConfirm_85_71", resourceCulture);
            }
        }
        
        internal static string PanelDVConfirm_90_72 {
            get {
                return ResourceManager.GetString("PanelDVConfirm_90_72", resourceCulture);
            }
        }
        
        internal static string PanelDVConfirm_91_73 {
            get {
                return ResourceManager.GetString("PanelDVConfirm_91_73", resourceCulture);
            }
        }
        
        internal static string PanelDVName_106_76 {
            get {
                return ResourceManager.GetString("PanelDVName_106_76", resourceCulture);
            }
        }
        
        internal static string PanelDVName_107_77 {
            get {
                return ResourceManager.GetString("PanelDVName_107_77", resourceCulture);
            }
        }
        
        internal static string PanelDVName_26_74 {
            get {
                return ResourceManager.GetString("PanelDVName_26_74", resourceCulture);
            }
        }
        
        internal static string PanelDVName_27_75 {
            get {
                return ResourceManager.GetString("PanelDVName_27_75", resourceCulture);
            }
        }
        
        internal static string PanelDVOptions_Subtitle {
            get {
                return ResourceManager.GetString("PanelDVOptions_Subtitle", resourceCulture);
            }
        }
        
        internal static string PanelDVOptions_Title {
            get {
                return ResourceManager.GetString("PanelDVOptions_Title", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_137_82 {
            get {
                return ResourceManager.GetString("PanelDVSelect_137_82", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_138_83 {
            get {
                return ResourceManager.GetString("PanelDVSelect_138_83", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_163_84 {
            get {
                return ResourceManager.GetString("PanelDVSelect_163_84", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_164_85 {
            get {
                return ResourceManager.GetString("PanelDVSelect_164_85", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_171_86 {
            get {
                return ResourceManager.GetString("PanelDVSelect_171_86", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_218_90 {
            get {
                return ResourceManager.GetString("PanelDVSelect_218_90", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_220_91 {
            get {
                return ResourceManager.GetString("PanelDVSelect_220_91", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_36_80 {
            get {
                return ResourceManager.GetString("PanelDVSelect_36_80", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_37_81 {
            get {
                return ResourceManager.GetString("PanelDVSelect_37_81", resourceCulture);
            }
        }
        
        internal static string PanelDVSelect_BadUNC {
            get {
                return ResourceManager.GetString("PanelDVSelect_BadUNC", resourceCulture);
            }
        }
        
        internal static string PanelDVTest_Failed {
            get {
                return ResourceManager.GetString("PanelDVTest_Failed", resourceCulture);
            }
        }
        
        internal static string PanelDVTest_OK {
            get {
                return ResourceManager.GetString("PanelDVTest_OK", resourceCulture);
            }
        }
        
        internal static string PanelDVTest_Subtitle {
            get {
                return ResourceManager.GetString("PanelDVTest_Subtitle", resourceCulture);
            }
        }
        
        internal static string PanelDVTest_Title {
            get {
                return ResourceManager.GetString("PanelDVTest_Title", resourceCulture);
            }
        }
        
        internal static string PanelDVUsername_231_100 {
            get {
                return ResourceManager.GetString("PanelDVUsername_231_100", resourceCulture);
            }
        }
        
        internal static string PanelDVUsername_232_101 {
            get {
                return ResourceManager.GetString("PanelDVUsername_232_101", resourceCulture);
            }
        }
        
        internal static string PanelDVUsername_253_102 {
            get {
                return ResourceManager.GetString("PanelDVUsername_253_102", resourceCulture);
            }
        }
        
        internal static string PanelDVUsername_255_103 {
            get {
                return ResourceManager.GetString("PanelDVUsername_255_103", resourceCulture);
            }
        }
        
        internal static string PanelDVUsername_52_98 {
            get {
                return ResourceManager.GetString("PanelDVUsername_52_98", resourceCulture);
            }
        }
        
        internal static string PanelDVUsername_53_99 {
            get {
                return ResourceManager.GetString("PanelDVUsername_53_99", resourceCulture);
            }
        }
        
        internal static string PanelFileGroups_Subtitle {
            get {
                return ResourceManager.GetString("PanelFileGroups_Subtitle", resourceCulture);
            }
        }
        
        internal static string PanelFileGroups_Title {
            get {
                return ResourceManager.GetString("PanelFileGroups_Title", resourceCulture);
            }
        }
        
        internal static string PanelSetRepository_Subtitle {
            get {
                return ResourceManager.GetString("PanelSetRepository_Subtitle", resourceCulture);
            }
        }
        
        internal static string PanelSetRepository_Title {
            get {
                return ResourceManager.GetString("PanelSetRepository_Title", resourceCulture);
            }
        }
        
        internal static string ReparsePoint {
            get {
                return ResourceManager.GetString("ReparsePoint", resourceCulture);
            }
        }
        
        internal static string ReparsePoint2 {
            get {
                return ResourceManager.GetString("ReparsePoint2", resourceCulture);
            }
        }
        
        internal static string VolumeOffline {
            get {
                return ResourceManager.GetString("VolumeOffline", resourceCulture);
            }
        }
        
        internal static string WaitForTest_117_168 {
            get {
                return ResourceManager.GetString("WaitForTest_117_168", resourceCulture);
            }
        }
        
        internal static string WaitForTest_161_173 {
            get {
                return ResourceManager.GetString("WaitForTest_161_173", resourceCulture);
            }
        }
        
        internal static string WaitForTest_167_174 {
            get {
                return ResourceManager.GetString("WaitForTest_167_174", resourceCulture);
            }
        }
        
        internal static string WaitForTest_173_175 {
            get {
                return ResourceManager.GetString("WaitForTest_173_175", resourceCulture);
            }
        }
        
        internal static string WaitForTest_84_166 {
            get {
                return ResourceManager.GetString("WaitForTest_84_166", resourceCulture);
            }
        }
        
        internal static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
