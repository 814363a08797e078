namespace FKControlPanel {
    using System;

    /// <summary>
    ///   The control panel's strings (Strings.resx), looked up by name.
    /// </summary>
    internal class Strings {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null))
                    resourceMan = new global::System.Resources.ResourceManager("FKControlPanel.Strings", typeof(Strings).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string Activate_Failed { get { return ResourceManager.GetString("Activate_Failed", resourceCulture); } }
        internal static string Activate_Failed2 { get { return ResourceManager.GetString("Activate_Failed2", resourceCulture); } }
        internal static string Activate_GenericFailure { get { return ResourceManager.GetString("Activate_GenericFailure", resourceCulture); } }
        internal static string AddExclusion_10 { get { return ResourceManager.GetString("AddExclusion_10", resourceCulture); } }
        internal static string AddExclusion_11 { get { return ResourceManager.GetString("AddExclusion_11", resourceCulture); } }
        internal static string AddExclusion_4 { get { return ResourceManager.GetString("AddExclusion_4", resourceCulture); } }
        internal static string AddExclusion_5 { get { return ResourceManager.GetString("AddExclusion_5", resourceCulture); } }
        internal static string AddExclusion_6 { get { return ResourceManager.GetString("AddExclusion_6", resourceCulture); } }
        internal static string AddExclusion_7 { get { return ResourceManager.GetString("AddExclusion_7", resourceCulture); } }
        internal static string AddExclusion_9 { get { return ResourceManager.GetString("AddExclusion_9", resourceCulture); } }
        internal static string AddExclusion_ChangedForm { get { return ResourceManager.GetString("AddExclusion_ChangedForm", resourceCulture); } }
        internal static string AddExclusion_NoWildcards { get { return ResourceManager.GetString("AddExclusion_NoWildcards", resourceCulture); } }
        internal static string AddExclusion_WCInvalid { get { return ResourceManager.GetString("AddExclusion_WCInvalid", resourceCulture); } }
        internal static string AskForFKEA_49 { get { return ResourceManager.GetString("AskForFKEA_49", resourceCulture); } }
        internal static string AskForFKEA_50 { get { return ResourceManager.GetString("AskForFKEA_50", resourceCulture); } }
        internal static string AskForFKEA_51 { get { return ResourceManager.GetString("AskForFKEA_51", resourceCulture); } }
        internal static string BuyFullPro { get { return ResourceManager.GetString("BuyFullPro", resourceCulture); } }
        internal static string BuyNow { get { return ResourceManager.GetString("BuyNow", resourceCulture); } }
        internal static string BuyPro { get { return ResourceManager.GetString("BuyPro", resourceCulture); } }
        internal static string Changed_Wildcards { get { return ResourceManager.GetString("Changed_Wildcards", resourceCulture); } }
        internal static string Contains { get { return ResourceManager.GetString("Contains", resourceCulture); } }
        internal static string DeletingFile { get { return ResourceManager.GetString("DeletingFile", resourceCulture); } }
        internal static string DropDir_107 { get { return ResourceManager.GetString("DropDir_107", resourceCulture); } }
        internal static string DropDir_108 { get { return ResourceManager.GetString("DropDir_108", resourceCulture); } }
        internal static string DropDir_109 { get { return ResourceManager.GetString("DropDir_109", resourceCulture); } }
        internal static string DropDir_116 { get { return ResourceManager.GetString("DropDir_116", resourceCulture); } }
        internal static string DropDir_123 { get { return ResourceManager.GetString("DropDir_123", resourceCulture); } }
        internal static string DropDir_124 { get { return ResourceManager.GetString("DropDir_124", resourceCulture); } }
        internal static string DropDir_74 { get { return ResourceManager.GetString("DropDir_74", resourceCulture); } }
        internal static string EdtCFP_Lite { get { return ResourceManager.GetString("EdtCFP_Lite", resourceCulture); } }
        internal static string EdtCFP_Lite2 { get { return ResourceManager.GetString("EdtCFP_Lite2", resourceCulture); } }
        internal static string Encryption_BadConfirm { get { return ResourceManager.GetString("Encryption_BadConfirm", resourceCulture); } }
        internal static string Encryption_BadConfirm2 { get { return ResourceManager.GetString("Encryption_BadConfirm2", resourceCulture); } }
        internal static string Encryption_Disable { get { return ResourceManager.GetString("Encryption_Disable", resourceCulture); } }
        internal static string Encryption_Disable2 { get { return ResourceManager.GetString("Encryption_Disable2", resourceCulture); } }
        internal static string Encryption_Failed { get { return ResourceManager.GetString("Encryption_Failed", resourceCulture); } }
        internal static string Encryption_Failed2 { get { return ResourceManager.GetString("Encryption_Failed2", resourceCulture); } }
        internal static string Encryption_NoChange { get { return ResourceManager.GetString("Encryption_NoChange", resourceCulture); } }
        internal static string Encryption_NoChange2 { get { return ResourceManager.GetString("Encryption_NoChange2", resourceCulture); } }
        internal static string Encryption_Set { get { return ResourceManager.GetString("Encryption_Set", resourceCulture); } }
        internal static string Encryption_Set2 { get { return ResourceManager.GetString("Encryption_Set2", resourceCulture); } }
        internal static string Encryption_TooShort { get { return ResourceManager.GetString("Encryption_TooShort", resourceCulture); } }
        internal static string Encryption_TooShort2 { get { return ResourceManager.GetString("Encryption_TooShort2", resourceCulture); } }
        internal static string Encryption_Trim { get { return ResourceManager.GetString("Encryption_Trim", resourceCulture); } }
        internal static string Encryption_Trim2 { get { return ResourceManager.GetString("Encryption_Trim2", resourceCulture); } }
        internal static string Ends_with { get { return ResourceManager.GetString("Ends_with", resourceCulture); } }
        internal static string FKLog_Detail { get { return ResourceManager.GetString("FKLog_Detail", resourceCulture); } }
        internal static string FKLog_Message { get { return ResourceManager.GetString("FKLog_Message", resourceCulture); } }
        internal static string FKLog_OfNPlusRecords { get { return ResourceManager.GetString("FKLog_OfNPlusRecords", resourceCulture); } }
        internal static string FKLog_OfNRecords { get { return ResourceManager.GetString("FKLog_OfNRecords", resourceCulture); } }
        internal static string FKSettings_391 { get { return ResourceManager.GetString("FKSettings_391", resourceCulture); } }
        internal static string FKSettings_392 { get { return ResourceManager.GetString("FKSettings_392", resourceCulture); } }
        internal static string FKSettings_393 { get { return ResourceManager.GetString("FKSettings_393", resourceCulture); } }
        internal static string FKSettings_395 { get { return ResourceManager.GetString("FKSettings_395", resourceCulture); } }
        internal static string FileStatusDisplayWithSize { get { return ResourceManager.GetString("FileStatusDisplayWithSize", resourceCulture); } }
        internal static string FileStatusDisplayWithoutSize { get { return ResourceManager.GetString("FileStatusDisplayWithoutSize", resourceCulture); } }
        internal static string GetBetterCorporateLicense { get { return ResourceManager.GetString("GetBetterCorporateLicense", resourceCulture); } }
        internal static string Invalidate_CFPExclusions { get { return ResourceManager.GetString("Invalidate_CFPExclusions", resourceCulture); } }
        internal static string Invalidate_ChangedCFP { get { return ResourceManager.GetString("Invalidate_ChangedCFP", resourceCulture); } }
        internal static string Invalidate_ChangedOFP { get { return ResourceManager.GetString("Invalidate_ChangedOFP", resourceCulture); } }
        internal static string Invalidate_DeletedFPP { get { return ResourceManager.GetString("Invalidate_DeletedFPP", resourceCulture); } }
        internal static string Invalidate_DeletedOFP { get { return ResourceManager.GetString("Invalidate_DeletedOFP", resourceCulture); } }
        internal static string Invalidate_Restore { get { return ResourceManager.GetString("Invalidate_Restore", resourceCulture); } }
        internal static string LiteWarning { get { return ResourceManager.GetString("LiteWarning", resourceCulture); } }
        internal static string LiteWarning2 { get { return ResourceManager.GetString("LiteWarning2", resourceCulture); } }
        internal static string N_Users { get { return ResourceManager.GetString("N_Users", resourceCulture); } }
        internal static string NoExpDate { get { return ResourceManager.GetString("NoExpDate", resourceCulture); } }
        internal static string NoOFPFilespecs { get { return ResourceManager.GetString("NoOFPFilespecs", resourceCulture); } }
        internal static string NoOFPFilespecs2 { get { return ResourceManager.GetString("NoOFPFilespecs2", resourceCulture); } }
        internal static string OneMoment { get { return ResourceManager.GetString("OneMoment", resourceCulture); } }
        internal static string PanelAbout_401 { get { return ResourceManager.GetString("PanelAbout_401", resourceCulture); } }
        internal static string PanelAbout_415 { get { return ResourceManager.GetString("PanelAbout_415", resourceCulture); } }
        internal static string PanelAbout_416 { get { return ResourceManager.GetString("PanelAbout_416", resourceCulture); } }
        internal static string PanelAbout_417 { get { return ResourceManager.GetString("PanelAbout_417", resourceCulture); } }
        internal static string PanelAbout_418 { get { return ResourceManager.GetString("PanelAbout_418", resourceCulture); } }
        internal static string PanelAbout_419 { get { return ResourceManager.GetString("PanelAbout_419", resourceCulture); } }
        internal static string PanelAbout_421 { get { return ResourceManager.GetString("PanelAbout_421", resourceCulture); } }
        internal static string PanelAbout_422 { get { return ResourceManager.GetString("PanelAbout_422", resourceCulture); } }
        internal static string PanelAbout_430 { get { return ResourceManager.GetString("PanelAbout_430", resourceCulture); } }
        internal static string PanelAbout_431 { get { return ResourceManager.GetString("PanelAbout_431", resourceCulture); } }
        internal static string PanelCleanup_467 { get { return ResourceManager.GetString("PanelCleanup_467", resourceCulture); } }
        internal static string PanelCleanup_468 { get { return ResourceManager.GetString("PanelCleanup_468", resourceCulture); } }
        internal static string PanelCleanup_469 { get { return ResourceManager.GetString("PanelCleanup_469", resourceCulture); } }
        internal static string PanelCleanup_470 { get { return ResourceManager.GetString("PanelCleanup_470", resourceCulture); } }
        internal static string PanelCleanup_471 { get { return ResourceManager.GetString("PanelCleanup_471", resourceCulture); } }
        internal static string PanelCleanup_472 { get { return ResourceManager.GetString("PanelCleanup_472", resourceCulture); } }
        internal static string PanelCleanup_480 { get { return ResourceManager.GetString("PanelCleanup_480", resourceCulture); } }
        internal static string PanelCleanup_482 { get { return ResourceManager.GetString("PanelCleanup_482", resourceCulture); } }
        internal static string PanelCleanup_483 { get { return ResourceManager.GetString("PanelCleanup_483", resourceCulture); } }
        internal static string PanelCleanup_NextStart { get { return ResourceManager.GetString("PanelCleanup_NextStart", resourceCulture); } }
        internal static string PanelExclude_484 { get { return ResourceManager.GetString("PanelExclude_484", resourceCulture); } }
        internal static string PanelExclude_485 { get { return ResourceManager.GetString("PanelExclude_485", resourceCulture); } }
        internal static string PanelExclude_487 { get { return ResourceManager.GetString("PanelExclude_487", resourceCulture); } }
        internal static string PanelExclude_488 { get { return ResourceManager.GetString("PanelExclude_488", resourceCulture); } }
        internal static string PanelExclude_489 { get { return ResourceManager.GetString("PanelExclude_489", resourceCulture); } }
        internal static string PanelExclude_490 { get { return ResourceManager.GetString("PanelExclude_490", resourceCulture); } }
        internal static string PanelExclude_491 { get { return ResourceManager.GetString("PanelExclude_491", resourceCulture); } }
        internal static string PanelExclude_501 { get { return ResourceManager.GetString("PanelExclude_501", resourceCulture); } }
        internal static string PanelExclude_502 { get { return ResourceManager.GetString("PanelExclude_502", resourceCulture); } }
        internal static string PanelExclude_503 { get { return ResourceManager.GetString("PanelExclude_503", resourceCulture); } }
        internal static string PanelHealth_512 { get { return ResourceManager.GetString("PanelHealth_512", resourceCulture); } }
        internal static string PanelHealth_540 { get { return ResourceManager.GetString("PanelHealth_540", resourceCulture); } }
        internal static string PanelHealth_548 { get { return ResourceManager.GetString("PanelHealth_548", resourceCulture); } }
        internal static string PanelHealth_549 { get { return ResourceManager.GetString("PanelHealth_549", resourceCulture); } }
        internal static string PanelLicenseExpired { get { return ResourceManager.GetString("PanelLicenseExpired", resourceCulture); } }
        internal static string PanelLicense_BadKey { get { return ResourceManager.GetString("PanelLicense_BadKey", resourceCulture); } }
        internal static string PanelLicense_NotPro { get { return ResourceManager.GetString("PanelLicense_NotPro", resourceCulture); } }
        internal static string PanelLicenses_591 { get { return ResourceManager.GetString("PanelLicenses_591", resourceCulture); } }
        internal static string PanelLicenses_592 { get { return ResourceManager.GetString("PanelLicenses_592", resourceCulture); } }
        internal static string PanelLicenses_593 { get { return ResourceManager.GetString("PanelLicenses_593", resourceCulture); } }
        internal static string PanelLicenses_600 { get { return ResourceManager.GetString("PanelLicenses_600", resourceCulture); } }
        internal static string PanelLicenses_601 { get { return ResourceManager.GetString("PanelLicenses_601", resourceCulture); } }
        internal static string PanelLicenses_602 { get { return ResourceManager.GetString("PanelLicenses_602", resourceCulture); } }
        internal static string PanelLicenses_603 { get { return ResourceManager.GetString("PanelLicenses_603", resourceCulture); } }
        internal static string PanelLicenses_604 { get { return ResourceManager.GetString("PanelLicenses_604", resourceCulture); } }
        internal static string PanelLicenses_610 { get { return ResourceManager.GetString("PanelLicenses_610", resourceCulture); } }
        internal static string PanelLicenses_611 { get { return ResourceManager.GetString("PanelLicenses_611", resourceCulture); } }
        internal static string PanelLicenses_618 { get { return ResourceManager.GetString("PanelLicenses_618", resourceCulture); } }
        internal static string PanelLicenses_620 { get { return ResourceManager.GetString("PanelLicenses_620", resourceCulture); } }
        internal static string PanelLicenses_621 { get { return ResourceManager.GetString("PanelLicenses_621", resourceCulture); } }
        internal static string PanelLicenses_622 { get { return ResourceManager.GetString("PanelLicenses_622", resourceCulture); } }
        internal static string PanelLicenses_625 { get { return ResourceManager.GetString("PanelLicenses_625", resourceCulture); } }
        internal static string PanelLicenses_626 { get { return ResourceManager.GetString("PanelLicenses_626", resourceCulture); } }
        internal static string PanelLicenses_646 { get { return ResourceManager.GetString("PanelLicenses_646", resourceCulture); } }
        internal static string PanelLicenses_647 { get { return ResourceManager.GetString("PanelLicenses_647", resourceCulture); } }
        internal static string PanelLicenses_648 { get { return ResourceManager.GetString("PanelLicenses_648", resourceCulture); } }
        internal static string PanelLicenses_Activate { get { return ResourceManager.GetString("PanelLicenses_Activate", resourceCulture); } }
        internal static string PanelLicenses_Activate2 { get { return ResourceManager.GetString("PanelLicenses_Activate2", resourceCulture); } }
        internal static string PanelLicenses_Closing { get { return ResourceManager.GetString("PanelLicenses_Closing", resourceCulture); } }
        internal static string PanelLicenses_Closing2 { get { return ResourceManager.GetString("PanelLicenses_Closing2", resourceCulture); } }
        internal static string PanelLicenses_EnterKey { get { return ResourceManager.GetString("PanelLicenses_EnterKey", resourceCulture); } }
        internal static string PanelLicenses_LiteMsg { get { return ResourceManager.GetString("PanelLicenses_LiteMsg", resourceCulture); } }
        internal static string PanelLicenses_Restart { get { return ResourceManager.GetString("PanelLicenses_Restart", resourceCulture); } }
        internal static string PanelLicenses_Restart2 { get { return ResourceManager.GetString("PanelLicenses_Restart2", resourceCulture); } }
        internal static string PanelPolicies_651 { get { return ResourceManager.GetString("PanelPolicies_651", resourceCulture); } }
        internal static string PanelPolicies_652 { get { return ResourceManager.GetString("PanelPolicies_652", resourceCulture); } }
        internal static string PanelPolicies_AskDisable { get { return ResourceManager.GetString("PanelPolicies_AskDisable", resourceCulture); } }
        internal static string PanelPolicies_AskDisableRemote { get { return ResourceManager.GetString("PanelPolicies_AskDisableRemote", resourceCulture); } }
        internal static string PanelPolicies_AskDisableRemovable { get { return ResourceManager.GetString("PanelPolicies_AskDisableRemovable", resourceCulture); } }
        internal static string PanelPolicies_AskEnable { get { return ResourceManager.GetString("PanelPolicies_AskEnable", resourceCulture); } }
        internal static string PanelPolicies_AskEnable2 { get { return ResourceManager.GetString("PanelPolicies_AskEnable2", resourceCulture); } }
        internal static string PanelPolicies_AskEnableRemote { get { return ResourceManager.GetString("PanelPolicies_AskEnableRemote", resourceCulture); } }
        internal static string PanelPolicies_AskEnableRemovable { get { return ResourceManager.GetString("PanelPolicies_AskEnableRemovable", resourceCulture); } }
        internal static string PanelPolicies_CannotChange { get { return ResourceManager.GetString("PanelPolicies_CannotChange", resourceCulture); } }
        internal static string PanelPolicies_CannotChange2 { get { return ResourceManager.GetString("PanelPolicies_CannotChange2", resourceCulture); } }
        internal static string PanelPolicies_CheckToEnable { get { return ResourceManager.GetString("PanelPolicies_CheckToEnable", resourceCulture); } }
        internal static string PanelPolicies_ConfirmReset { get { return ResourceManager.GetString("PanelPolicies_ConfirmReset", resourceCulture); } }
        internal static string PanelPolicies_ConfirmReset2 { get { return ResourceManager.GetString("PanelPolicies_ConfirmReset2", resourceCulture); } }
        internal static string PanelPolicies_Continuous { get { return ResourceManager.GetString("PanelPolicies_Continuous", resourceCulture); } }
        internal static string PanelPolicies_DisabledRemovable { get { return ResourceManager.GetString("PanelPolicies_DisabledRemovable", resourceCulture); } }
        internal static string PanelPolicies_EnabledRemovable { get { return ResourceManager.GetString("PanelPolicies_EnabledRemovable", resourceCulture); } }
        internal static string PanelPolicies_OpenFile { get { return ResourceManager.GetString("PanelPolicies_OpenFile", resourceCulture); } }
        internal static string PanelPolicies_UncheckToDisable { get { return ResourceManager.GetString("PanelPolicies_UncheckToDisable", resourceCulture); } }
        internal static string PanelPolicies_ViewCFP { get { return ResourceManager.GetString("PanelPolicies_ViewCFP", resourceCulture); } }
        internal static string PanelPolicies_ViewOnly { get { return ResourceManager.GetString("PanelPolicies_ViewOnly", resourceCulture); } }
        internal static string PanelPolicies_ViewOnly2 { get { return ResourceManager.GetString("PanelPolicies_ViewOnly2", resourceCulture); } }
        internal static string PanelSplash_654 { get { return ResourceManager.GetString("PanelSplash_654", resourceCulture); } }
        internal static string PanelTargets_661 { get { return ResourceManager.GetString("PanelTargets_661", resourceCulture); } }
        internal static string PanelTargets_662 { get { return ResourceManager.GetString("PanelTargets_662", resourceCulture); } }
        internal static string PanelTargets_663 { get { return ResourceManager.GetString("PanelTargets_663", resourceCulture); } }
        internal static string PanelTargets_664 { get { return ResourceManager.GetString("PanelTargets_664", resourceCulture); } }
        internal static string PanelTargets_665 { get { return ResourceManager.GetString("PanelTargets_665", resourceCulture); } }
        internal static string PanelTargets_666 { get { return ResourceManager.GetString("PanelTargets_666", resourceCulture); } }
        internal static string Policy_NameExists { get { return ResourceManager.GetString("Policy_NameExists", resourceCulture); } }
        internal static string Policy_NameExists2 { get { return ResourceManager.GetString("Policy_NameExists2", resourceCulture); } }
        internal static string RecoverBrowse_11 { get { return ResourceManager.GetString("RecoverBrowse_11", resourceCulture); } }
        internal static string RecoverBrowse_12 { get { return ResourceManager.GetString("RecoverBrowse_12", resourceCulture); } }
        internal static string RecoverBrowse_131 { get { return ResourceManager.GetString("RecoverBrowse_131", resourceCulture); } }
        internal static string RecoverBrowse_15 { get { return ResourceManager.GetString("RecoverBrowse_15", resourceCulture); } }
        internal static string RecoverBrowse_16 { get { return ResourceManager.GetString("RecoverBrowse_16", resourceCulture); } }
        internal static string RecoverBrowse_BadSearchString { get { return ResourceManager.GetString("RecoverBrowse_BadSearchString", resourceCulture); } }
        internal static string RecoverBrowse_NoDV { get { return ResourceManager.GetString("RecoverBrowse_NoDV", resourceCulture); } }
        internal static string RecoverBrowse_NoDV2 { get { return ResourceManager.GetString("RecoverBrowse_NoDV2", resourceCulture); } }
        internal static string RecoverBrowse_NoSearchString { get { return ResourceManager.GetString("RecoverBrowse_NoSearchString", resourceCulture); } }
        internal static string RecoverProgress_Cancel { get { return ResourceManager.GetString("RecoverProgress_Cancel", resourceCulture); } }
        internal static string RecoverProgress_Close { get { return ResourceManager.GetString("RecoverProgress_Close", resourceCulture); } }
        internal static string RecoverProgress_Failed { get { return ResourceManager.GetString("RecoverProgress_Failed", resourceCulture); } }
        internal static string RecoverProgress_Failed2 { get { return ResourceManager.GetString("RecoverProgress_Failed2", resourceCulture); } }
        internal static string RecoverProgress_Failed_Ask { get { return ResourceManager.GetString("RecoverProgress_Failed_Ask", resourceCulture); } }
        internal static string RecoverVersion_NoSuchFile { get { return ResourceManager.GetString("RecoverVersion_NoSuchFile", resourceCulture); } }
        internal static string RecoverVersion_Size { get { return ResourceManager.GetString("RecoverVersion_Size", resourceCulture); } }
        internal static string Rescan_DVUnavailable { get { return ResourceManager.GetString("Rescan_DVUnavailable", resourceCulture); } }
        internal static string Rescan_RepositoryTime { get { return ResourceManager.GetString("Rescan_RepositoryTime", resourceCulture); } }
        internal static string RestoreBLFailed { get { return ResourceManager.GetString("RestoreBLFailed", resourceCulture); } }
        internal static string RestoreBLFailed2 { get { return ResourceManager.GetString("RestoreBLFailed2", resourceCulture); } }
        internal static string RestoreDVList { get { return ResourceManager.GetString("RestoreDVList", resourceCulture); } }
        internal static string RestoreDVPassword { get { return ResourceManager.GetString("RestoreDVPassword", resourceCulture); } }
        internal static string RestoreDVPassword2 { get { return ResourceManager.GetString("RestoreDVPassword2", resourceCulture); } }
        internal static string RestoreNoDVList { get { return ResourceManager.GetString("RestoreNoDVList", resourceCulture); } }
        internal static string RestoreNoVSList { get { return ResourceManager.GetString("RestoreNoVSList", resourceCulture); } }
        internal static string Restore_BuildingList { get { return ResourceManager.GetString("Restore_BuildingList", resourceCulture); } }
        internal static string Restore_CopyDescription { get { return ResourceManager.GetString("Restore_CopyDescription", resourceCulture); } }
        internal static string Restore_CopyFailed { get { return ResourceManager.GetString("Restore_CopyFailed", resourceCulture); } }
        internal static string Restore_CopyFailed2 { get { return ResourceManager.GetString("Restore_CopyFailed2", resourceCulture); } }
        internal static string Restore_CopyOverwrite { get { return ResourceManager.GetString("Restore_CopyOverwrite", resourceCulture); } }
        internal static string Restore_Duplicate { get { return ResourceManager.GetString("Restore_Duplicate", resourceCulture); } }
        internal static string Restore_Duplicate2 { get { return ResourceManager.GetString("Restore_Duplicate2", resourceCulture); } }
        internal static string Restore_Exists { get { return ResourceManager.GetString("Restore_Exists", resourceCulture); } }
        internal static string Restore_Exists2 { get { return ResourceManager.GetString("Restore_Exists2", resourceCulture); } }
        internal static string Restore_Failed { get { return ResourceManager.GetString("Restore_Failed", resourceCulture); } }
        internal static string Restore_Failed2 { get { return ResourceManager.GetString("Restore_Failed2", resourceCulture); } }
        internal static string Restore_FoundFiles { get { return ResourceManager.GetString("Restore_FoundFiles", resourceCulture); } }
        internal static string Restore_NoSettings { get { return ResourceManager.GetString("Restore_NoSettings", resourceCulture); } }
        internal static string Restore_NoSettings2 { get { return ResourceManager.GetString("Restore_NoSettings2", resourceCulture); } }
        internal static string Restore_NotAvailable { get { return ResourceManager.GetString("Restore_NotAvailable", resourceCulture); } }
        internal static string Restore_OpenFailed { get { return ResourceManager.GetString("Restore_OpenFailed", resourceCulture); } }
        internal static string SaveRestoreOldSchema { get { return ResourceManager.GetString("SaveRestoreOldSchema", resourceCulture); } }
        internal static string SaveRestoreOldSchema2 { get { return ResourceManager.GetString("SaveRestoreOldSchema2", resourceCulture); } }
        internal static string SaveRestoreSuccess { get { return ResourceManager.GetString("SaveRestoreSuccess", resourceCulture); } }
        internal static string SaveRestoreSuccess2 { get { return ResourceManager.GetString("SaveRestoreSuccess2", resourceCulture); } }
        internal static string Starts_with { get { return ResourceManager.GetString("Starts_with", resourceCulture); } }
        internal static string StatusFailed { get { return ResourceManager.GetString("StatusFailed", resourceCulture); } }
        internal static string TargetStatus_61 { get { return ResourceManager.GetString("TargetStatus_61", resourceCulture); } }
        internal static string TargetStatus_62 { get { return ResourceManager.GetString("TargetStatus_62", resourceCulture); } }
        internal static string TargetStatus_64 { get { return ResourceManager.GetString("TargetStatus_64", resourceCulture); } }
        internal static string TargetStatus_65 { get { return ResourceManager.GetString("TargetStatus_65", resourceCulture); } }
        internal static string TargetStatus_70 { get { return ResourceManager.GetString("TargetStatus_70", resourceCulture); } }
        internal static string TargetStatus_72 { get { return ResourceManager.GetString("TargetStatus_72", resourceCulture); } }
        internal static string TargetTree_118 { get { return ResourceManager.GetString("TargetTree_118", resourceCulture); } }
        internal static string TargetTree_119 { get { return ResourceManager.GetString("TargetTree_119", resourceCulture); } }
        internal static string TargetTree_126 { get { return ResourceManager.GetString("TargetTree_126", resourceCulture); } }
        internal static string UnlimitedUsers { get { return ResourceManager.GetString("UnlimitedUsers", resourceCulture); } }
        internal static string UpdatingFileList { get { return ResourceManager.GetString("UpdatingFileList", resourceCulture); } }
        internal static string UpgradeToCorporate { get { return ResourceManager.GetString("UpgradeToCorporate", resourceCulture); } }
        internal static string Wildcards { get { return ResourceManager.GetString("Wildcards", resourceCulture); } }
    }
}
