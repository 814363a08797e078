using System; 
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess; 
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

using System.Data.SqlTypes;

using EvviRix;

namespace FKService
{
    public class FKTestConnection
    {
        static FKTarget gxTarget;
        static string sThread;

        public static ServerNamedPipe TestPipe;

        public static void FKTestThread()
        {
            bool bWasEnabled;

            sThread = "[" + FKService.GetCurrentProcessId() + ":" + FKService.GetCurrentThreadId() + "]";

            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

            Thread.Sleep(5000);

            // ------------------------------------------------------------
            // Start up
            // ------------------------------------------------------------
            FKLogging.FKLog(nameof(FKTestThread), $"{sThread}Connection Test Thread starting...",
                FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Monitoring);

            // ------------------------------------------------------------
            // Set the service's privileges: SeBackupPrivilege and SeRestorePrivilege
            // ------------------------------------------------------------
            EvviRix.Privilege.FKEnableProcessPrivilege("SeBackupPrivilege", out bWasEnabled);
            EvviRix.Privilege.FKEnableProcessPrivilege("SeRestorePrivilege", out bWasEnabled);
            EvviRix.Privilege.FKEnableProcessPrivilege("SeSecurityPrivilege", out bWasEnabled);
            EvviRix.Privilege.FKEnableProcessPrivilege("SeTakeOwnershipPrivilege", out bWasEnabled);


            // ============================================================
            // Create a named pipe and start a thread to process the client requests
            //
            // Note that since the authentication token is created in this service instance's
            // context, this feature will not easily work on Win9x/ME or NT4.0.
            // It should work on Windows 2000 or higher.
            // ============================================================
            TestPipe = new ServerNamedPipe(FKIoControl.FILEKEEPER_TESTPIPENAME, 
                                           4096,            // In buffer size
                                           4096,            // Out buffer size
                                           64512,           // Timeout milliseconds
                                           3);


            try
            {
                // ------------------------------------------------------------
                // Start the pipe server
                // ------------------------------------------------------------
                TestPipe.Start();

                // Wait until done
                TestPipe.PipeThread.Join();
            }
            catch (InterProcessIOException e)
            {
                // Create a Log entry
                FKLogging.FKLog(nameof(FKTestThread), $"{sThread}{EvviRix.Branding.SimpleProductName} {Strings.FKTestConnection_249}{e.Message}",
                    FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Monitoring);

                try
                {
                    TestPipe.Dispose();
                }
                catch
                { }
            }
        }

        public static string FKTest(string sRequest)
        {
            string[] sFields = sRequest.Split(new char[] {'|'});

            if (sFields.Length == 0)
            {
                return FKLogging.SEVERITY.Error + "|" + Strings.FKTestConnection_250;
            }

            switch (sFields[0].ToLower())
            {
                case "copy":
                    return InitiateCopy(sFields);

                case "cleanup":
                    return RunCleanup(sFields);

                case "getlicense":
                    return GetLicense(sFields);

                case "health":
                    return HealthCheck(sFields);

                case "installagent":
                    return InstallAgent(sFields);

                case "test":
                    return TestConnection(sFields);

                case "updatepolicies":
                    return UpdatePolicies(sFields);

                case "updateregistry":
                    return UpdateRegistry(sFields);

                default:
                    return FKLogging.SEVERITY.Error + "|Invalid request string: " + sRequest;
            }
        }

        private static string GetLicense(string[] asFields)
        {
            if (asFields.Length != 2)
            {
                return FKLogging.SEVERITY.Error + "|Invalid request string: " + String.Join(" ", asFields);
            }

            if (FKEnterprise.GetLicenseKeyFromFKEA(asFields[1], out var LicenseKey))
            {
                return FKLogging.SEVERITY.Information + "|" + Strings.FKTestConnection_260;
            }

            return FKLogging.SEVERITY.Error + "|" + LicenseKey;
        }

        private static string HealthCheck(string[] asFields)
        {
            if (!FKService.WorkerThread.IsAlive)
            {
                return FKLogging.SEVERITY.Error + "|" + EvviRix.Branding.SimpleProductName + " " + Strings.FKTestConnection_261;
            }

            return FKLogging.SEVERITY.Information + "|" + Strings.FKTestConnection_262;
        }

        private static string InitiateCopy(string[] asFields)
        {
            if (asFields.Length != 2)
            {
                return FKLogging.SEVERITY.Error + "|Invalid request string: " + String.Join(" ", asFields);
            }

            switch (asFields[1].ToLower())
            {
                case "abort":
                    return FKService.fkCopy.CopyAbort();

                case "abortofp":
                    return FKService.fkCopy.CopyAbortOFP();

                case "cancel":
                    return FKService.fkCopy.CopyCancel();

                case "cancelofp":
                    return FKService.fkCopy.CopyCancelOFP();

                case "check":
                    return FKService.fkCopy.CopyCheck();

                case "report":
                    return FKService.fkCopy.CopyReport();

                case "start":
                    return FKService.fkCopy.CopyStart(TypeOfUpdate.START_BUAW);

                case "startofp":
                    return FKService.fkCopy.CopyStartOFP();

                case "status":
                    return FKService.fkCopy.CopyStatus();

                case "statusofp":
                    return FKService.fkCopy.CopyStatusOFP();

                default:
                    return FKLogging.SEVERITY.Error + "|Invalid request string: " + String.Join(" ", asFields);
            }
        }

        private static string InstallAgent(string[] asFields)
        {
            if (EvviRix.FKEnterprise.InstallAgent(out var sMessage))
            {
                return FKLogging.SEVERITY.Information + "|" + Strings.FKTestConnection_262;
            }
            return FKLogging.SEVERITY.Error + "|" + sMessage;
        }

        private static string TestConnection(string[] asFields)
        {
            string sFields;
            string sReturn;
            string[] sPassword;
            byte[] bytPassword;
            int i;

            sFields = String.Join(" ", asFields);

            // ... check for TEST, path, user, password fields
            if (asFields.Length != 4 || asFields[0] != "TEST")
            {
                return FKLogging.SEVERITY.Error + "|Invalid request string: " + sFields;
            }

            // Create a new target object
            gxTarget = new FKTarget();

            gxTarget.UserName = asFields[2];

            gxTarget.EncPassword = new SqlBinary(new byte[0]);

            try
            {
                gxTarget.Uri = new Uri(asFields[1]);
                gxTarget.UriString = FKTarget.LocalPath(gxTarget.Uri);

                if (gxTarget.UriString != asFields[1])
                {
                    return FKLogging.SEVERITY.Error + "|Internal error (bad path): " + sFields;
                }
            }
            catch
            {
                // Bad path
                return FKLogging.SEVERITY.Error + "|Invalid request string (bad path): " + sFields;
            }

            // Split the password into a byte array and eventually an sql binary object
            if (asFields[3].Length > 0)
            {
                sPassword = asFields[3].Split(new char[] {','});

                // Make sure there are an even number of elements, since password is byte encoded
                if ((sPassword.Length % 2) != 0)
                {
                    return FKLogging.SEVERITY.Error + "|Invalid request string (odd byte count): " + sFields;
                }

                // Create byte array to hold the encryption key
                bytPassword = new byte[sPassword.Length];

                // Convert the password string elements to bytes
                try
                {
                    for (i = 0; i < sPassword.Length; i++)
                    {
                        bytPassword[i] = Byte.Parse(sPassword[i]);
                    }
                }
                catch
                {
                    return FKLogging.SEVERITY.Error + "|Invalid request string (bad password string): " + sFields;
                }

                gxTarget.EncPassword = new SqlBinary(bytPassword);
            }

            // ------------------------------------------------------------
            // Check if the UNC share needs connecting.  Can't use Directory.Exists(UriString) to determine since
            // it throws an exception because the user has not been authenticated
            // ------------------------------------------------------------

            try
            {
                sReturn = TestUNCTarget();
            }
            catch (Exception e)
            {
                // Error in try, exit
                string sErrorMessage = "";

                GetRealError(e, ref sErrorMessage, out i);

                sReturn = FKLogging.SEVERITY.Error + "|An exception occurred during the test: " + sErrorMessage + "#" + i;
            }
            finally
            {
                // Done, clean up and exit
                try
                {
                    gxTarget.Dispose();
                }
                catch
                { }
            }

            if (FKLogging.DebugMessages())
                FKLogging.FKLog(nameof(FKTestThread), $"{sThread}Results: {sReturn}", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Monitoring);

            return sReturn;
        }


        //++
        //------------------------------------------------------------------------------
        //
        //  Function:   GetRealError
        //
        //  Parameters: Input - Exception object returned from a call to Directory.CreateDirectory() or DeleteDirectory()
        //              Input/Output - error message text, each exception's message is appended
        //              Output - error code of the last exception in the chain
        //
        //  Returns:    void
        //
        //  Description:Collects the messages and error code of an exception and its inner exceptions.
        //
        //------------------------------------------------------------------------------
        //--
        static void GetRealError(Exception ex, ref string sErrorMessage, out int ErrorCode)
        {
            // Go through entire list of exceptions, note the last (first?) error that was a SocketException
            // or External exception and store the ErrorCode.  All error messages are stored
            // in sErrorMessage.

            const string NEWLINE = "\n";

            ErrorWrapper system_error = new ErrorWrapper(ex);

            ErrorCode = system_error.ErrorCode;

            while (ex != null ) 
            {
                switch (ex.GetType().Name)
                {
                    case "SocketException":
                        ErrorCode = ((SocketException) ex).ErrorCode;

                        sErrorMessage += NEWLINE + ((SocketException) ex).Message.Trim();

                        break;

                    case "ExternalException":
                        ErrorCode = ((ExternalException) ex).ErrorCode;

                        sErrorMessage += NEWLINE + ((ExternalException) ex).Message.Trim();

                        break;

                    default:
                        system_error = new ErrorWrapper(ex);

                        ErrorCode = system_error.ErrorCode;

                        sErrorMessage += NEWLINE + ex.Message.Trim();
                        break;

                }


                ex = ex.InnerException;
            }


            sErrorMessage += NEWLINE + "Error code " + ErrorCode + " (0x" + ErrorCode.ToString("X") + ")";
        }


        private static string RunCleanup(string[] asFields)
        {
            string sType;
            string sSwitches;
            string sReturn;
            string sCommand;
            Process hProcess;
            ProcessStartInfo psiCleanup;


            if (asFields.Length != 2)
            {
                return FKLogging.SEVERITY.Error + "|Invalid request string: " + String.Join(" ", asFields);
            }

            sType = asFields[1].ToUpper();

            try
            {
                sSwitches = "";

                switch (sType)
                {
                    case "LOCAL":
                        sSwitches = (string) FKSQLite.CleanupExecuteScalar("SELECT LocalSwitches FROM Cleanup");
                        sSwitches += " -n";
                        break;

                    case "REMOTE":
                        sSwitches = (string) FKSQLite.CleanupExecuteScalar("SELECT RemoteSwitches FROM Cleanup");
                        break;

                    default:
                        return FKLogging.SEVERITY.Error + "|Invalid request string: " + String.Join(" ", asFields);

                }
                
                // ============================================================
                // Execute the cleanup program
                // ============================================================
                psiCleanup = new ProcessStartInfo(FKEnterprise.FindCleanupProgram(), sSwitches);
                psiCleanup.WindowStyle = ProcessWindowStyle.Hidden;
                psiCleanup.UseShellExecute = false;
                hProcess = Process.Start(psiCleanup);

                
                // ============================================================
                // Update the database with the cleanup start time
                // ============================================================
                sCommand = "UPDATE Cleanup SET " + sType + "StartUtc='" + FKSQLite.DateTimeString(DateTime.UtcNow, 3) + "';";

                FKSQLite.CleanupExecuteNonQuery(sCommand);

                sReturn = "Started " + sType + " cleanup with switches " + sSwitches + ", PID " + hProcess.Id;

                // Create a log entry
                FKLogging.FKLog(sReturn, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Initialization);

                sReturn = FKLogging.SEVERITY.Information + "|" + sReturn;
            }
            catch (Exception ex)
            {
                sReturn = FKLogging.SEVERITY.Error + "|Failed to start cleanup: " + ex.Message;
            }

            return sReturn;
        }



        //++
        //------------------------------------------------------------------------------
        //
        //  Function:   TestACLSupport
        //
        //  Parameters: None, uses the current target's path
        //
        //  Returns:    void, throws an exception if the ACL is not retained
        //
        //  Description:Temporarily creates a file on the specified path and attempts to set
        //              and read back the ACL on that file, if the attempt fails it is assumed
        //              that the target does not support ACL preservation and that should be
        //              noted with the target after the service responds to the test.
        //
        //------------------------------------------------------------------------------
        //--
        private static void TestACLSupport()
        {
            string sTempFile = "";
            bool bFound = false;
            FileSecurity fSecurity;
            AuthorizationRuleCollection auth;
            SecurityIdentifier sidGuest;
            IdentityReference FileIdentity;

            try
            {
                // Get the temp file path and name
                sTempFile = FKTargets.TempFile(gxTarget.UriString);

                // Create a FileInfo object
                FileInfo fInfo = new FileInfo(sTempFile);

                // Get and modify the security settings
                fSecurity = fInfo.GetAccessControl(AccessControlSections.Access);

                // Add a new guest account deny for reading the temp file
                sidGuest = new SecurityIdentifier(WellKnownSidType.BuiltinGuestsSid, null);
                fSecurity.AddAccessRule(new FileSystemAccessRule(sidGuest, FileSystemRights.Read, AccessControlType.Deny));

                // Update the temp file's defined security with the new rule
                fInfo.SetAccessControl(fSecurity);

                // Refresh the security info by reacquiring and examining the file's security
                fSecurity = fInfo.GetAccessControl(AccessControlSections.Access);

                // Remove the temp file
                fInfo.Delete();

                // Get the access rights and examine each of them to see if they match what we created (testing the retained permissions)
                auth = fSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
                foreach (FileSystemAccessRule rule in auth)
                {
                    FileIdentity = rule.IdentityReference;

                    if ((SecurityIdentifier) FileIdentity == sidGuest && 
                        rule.FileSystemRights == FileSystemRights.Read && 
                        rule.AccessControlType == AccessControlType.Deny )
                        {
                        // Rule found, exit
                        bFound = true;
                        break;
                        }
                }

                // If target rule not found, target ACL retention is unreliable
                if (!bFound)
                {
                    throw new Exception("ACL Test Failed");
                }
            }
            finally
            {
                // Delete the temp file
                if (sTempFile.Length > 0 && File.Exists(sTempFile))
                {    
                    try
                    {
                        File.Delete(sTempFile);
                    }
                    catch
                    { }
               }

            }

        }

        //++
        //------------------------------------------------------------------------------
        //
        //  Function:   TestUNCTarget
        //
        //  Parameters: Input:  None.
        //
        //  Returns:    Severity and message, separated by '|'
        //
        //  Description:Checks if the target directory exists, creates the directory if not and also
        //              checks if the ACL's are preserved with a test file.
        //
        //------------------------------------------------------------------------------
        //--
        private static string TestUNCTarget()
        {
            string sTempFile = "";
            string sInformation = "";
            string sErrorMessage = "";
            int ErrorCode;

            const string NEWLINE = "\n";

            // Where test target information goes
            string sReturn;

            // ------------------------------------------------------------
            // First test a UNC connection, if it's not a UNC target just skip this part.
            // ------------------------------------------------------------
            try
            {
                string sRemoteName;
                string sErrorString;

                sRemoteName = "";
                sErrorString = "";

                gxTarget.bShareWasConnected = false;
                gxTarget.bShareConnected = false;
                gxTarget.ConnectUNC(out sRemoteName, out sErrorString);


                // The share was already connected before this call, report it as a warning
                if (gxTarget.bShareWasConnected)
                {
                    if (sRemoteName != null && sRemoteName.Length > 0)
                    {
                        sReturn = string.Format(Strings.FKTestConnection_299 + NEWLINE, gxTarget.UriString, sRemoteName);
                    }
                    else
                    {
                        sReturn = string.Format(Strings.FKTestConnection_301 + NEWLINE, gxTarget.UriString);
                    }

                    sReturn += Strings.FKTestConnection_303;

                    return FKLogging.SEVERITY.Warning + "|" + sReturn;
                }
            }
            catch (Exception e)
            {
                GetRealError(e, ref sErrorMessage, out ErrorCode);
                
                return FKLogging.SEVERITY.Error + "|" + sErrorMessage + "#" + ErrorCode;
            }

            // ------------------------------------------------------------
            // Create the directory if it doesn't exist
            // ------------------------------------------------------------
            try
            {
                if (!Directory.Exists(gxTarget.UriString)) Directory.CreateDirectory(gxTarget.UriString);

                // Check for writability
                sTempFile = FKTargets.TempFile(gxTarget.UriString);

                File.Delete(sTempFile);
            }
            catch (Exception e)
            {
                // Directory doesn't exist or isn't writable, exit with message
                sErrorMessage += Strings.FKTestConnection_304 + gxTarget.UriString;

                GetRealError(e, ref sErrorMessage, out ErrorCode);
                
                return FKLogging.SEVERITY.Error + "|" + sErrorMessage + "#" + ErrorCode;
            }

            // ------------------------------------------------------------
            // Test ACL retention
            // ------------------------------------------------------------
       
            try
            {

                if (gxTarget.IsOptionClear(FKTargets.TARGET_OPTIONS.TO_NoAcls))
                {
                    TestACLSupport();
                }
                
            }
            catch
            {
                // Something didn't work well, tell user

                gxTarget.OptionSet(FKTargets.TARGET_OPTIONS.TO_NoAcls);

                sInformation += Strings.FKTestConnection_NoACLs;

                return FKLogging.SEVERITY.Notice + "|" + sInformation;
            }
            finally
            {
                gxTarget.DisconnectUNC();
            }


            // No errors, target opened (and created if needed) successfully.
            sInformation += Strings.FKTestConnection_305 + "\n" + gxTarget.UriString;

            return FKLogging.SEVERITY.Information + "|" + sInformation;
        }



        private static string UpdatePolicies(string[] asFields)
        {
            string sMessage;
            bool bPoliciesSucceeded;
            bool bEnforceLicense;


            if (asFields.Length != 2 || (asFields[1].ToLower() != "true" && asFields[1].ToLower() != "false"))
            {
                return FKLogging.SEVERITY.Error + "|Invalid request string: " + String.Join(" ", asFields);
            }

            bEnforceLicense = asFields[1].ToLower() == "true";


            // ------------------------------------------------------------
            // In case this hasn't been done yet...
            // ------------------------------------------------------------
            if (!FKEnterprise.InitFKEA(bEnforceLicense))
            {
                return FKLogging.SEVERITY.Warning + "|" + Strings.FKTestConnection_310;
            }


            // ------------------------------------------------------------
            // Since service policies may have been modified, it's best to always return
            // true at this point
            // ------------------------------------------------------------
            sMessage = "";
            bPoliciesSucceeded = false;

            // Enterprise policies (could still be Basic mode!)
            if (bEnforceLicense)
            {
                bPoliciesSucceeded = FKEnterprise.GetPoliciesFromFKEA(out sMessage);
            }
            else
            {
                bPoliciesSucceeded = FKEnterprise.UpdatePoliciesFromFKEA(out sMessage);
            }

            if (bPoliciesSucceeded || sMessage.Length == 0)
            {
                return FKLogging.SEVERITY.Information + "|" + FKFilename.PrettyTimestamp(FKEnterprise.gdatePolicyTimestampUtc.ToLocalTime());
            }
            else
            {
                return FKLogging.SEVERITY.Warning + "|" + sMessage;
            }
        }

        private static string UpdateRegistry(string[] asFields)
        {
            string sMessage;


            sMessage = "";
            try
            {
                // Build a tokens object
                FKTokens gxTokens = new FKTokens();

                // (re)Build the tokens
                gxTokens.ReBuild();

                // Load the tokens (sort, etc.)
                FKTokens.TokensLoad(gxTokens);

                // Update the registry with the latest FKC/FKE values
                FKTokens.UpdateRegistryWithTokens(gxTokens);
            }
            catch (Exception e)
            {
                sMessage = e.Message;
            }

            // Send the result back to FKUI
            if (sMessage.Length == 0)
            {
                return FKLogging.SEVERITY.Information + "|" + FKFilename.PrettyTimestamp(FKEnterprise.gdatePolicyTimestampUtc.ToLocalTime());
            }
            else
            {
                return FKLogging.SEVERITY.Warning + "|" + sMessage;
            }
        }
    }

    public partial class FKCopyEFS
    {
        public static IntPtr ghEFSHandle = IntPtr.Zero;
    }
}
