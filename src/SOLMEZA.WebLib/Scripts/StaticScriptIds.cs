/*
 * Fixed numeric script ids. NextRunTimeFragment compares the SOLMEZABackup value with vs.scriptId
 * in its join.
 */
namespace SOLMEZA.WebLib.Scripts
{
    public enum StaticScriptIds
    {
        SOLMEZABackup = 1150,
        SOLMEZARestore = 1151,
        StartFileSelectionAMXSession = 1152,
        StartFileSelectionWithGuestAMXSession = 1153,
        UploadSOLMEZAAgentLogs = 1154,
        /// <summary>
        /// The values run consecutively from 1150 to 1173, except that 1155 and 1156 are not
        /// defined.
        /// </summary>
        StartGuestDatabaseRestoreAMXSession = 1157,
        SOLMEZAInstallCDP = 1158,
        SOLMEZAUninstallCDP = 1159,
        KOBCDPBackup = 1160,
        SOLMEZAHotfixCDP = 1161,
        SOLMEZADeleteFileBackup = 1162,
        SOLMEZACleanupEvents = 1163,
        SOLMEZACleanupLogFiles = 1164,
        SOLMEZAPreInstallFileSelection = 1165,
        UploadSOLMEZAAgentExceptionLog = 1166,
        PushIniFiles = 1167,
        SOLMEZACancelBackup = 1168,
        DeleteIniFiles = 1169,
        InstallRollupService = 1170,
        UninstallRollupService = 1171,
        HotfixRollupService = 1172,
        UploadSOLMEZAAgentSuccessLog = 1173,
    }
}
