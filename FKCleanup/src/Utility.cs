using EvviRix;
using Microsoft.Win32;
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace FKCleanup
{
    /// <summary>
    /// Miscellaneous helper functions.
    /// </summary>
    public class Utility
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray)]
            byte[] pSID,
            out IntPtr ptrSid);

        /// <summary>
        /// Decrypt a Triple DES encrypted encoded string (FKTargets.DecryptString).
        /// </summary>
        /// <param name="szEncryptPwd">Unicode encrypted string.</param>
        /// <param name="szPassword">Decrypted password. The caller must allocate enough space for this string before calling.</param>
        /// <returns>An error message, or an empty string if successful.</returns>
        public static string DecryptString([In] string szEncryptPwd, [In, Out] ref string szPassword) { return FKTargets.DecryptString(szEncryptPwd, ref szPassword); }

        /// <summary>
        /// Return a DirectoryEntry object that can be used to search the enterprise directory. The database must be 
        /// configured with a DirectoryServer, DirectoryUsername, and DirectoryPassword for this to work.
        /// </summary>
        /// <returns>A valid DirectoryEntry if properly configured, otherwise throws an exception.</returns>
        public static DirectoryEntry ConnectToEnterpriseDirectory()
        {
            SqlConnection conn = null;
            SqlCommand dbCmd = null;
            string sServer = "";
            string sUsername = "";
            string sPassword = "";
            string sDecryptedPassword;
            DirectoryEntry dirEntry = null;

            try
            {
                // open up the database so we can read parameters
                conn = OpenDatabase();
                //
                // get server
                dbCmd = new SqlCommand("SELECT Value FROM Parameter WHERE Keyword = 'DirectoryServer'", conn);
                // The three settings are read as separate scalars over one connection; a missing
                // row yields null, so the length test below would throw instead of reporting the
                // configured message, and either way the caller sees only the wrapping exception.
                sServer = (string)dbCmd.ExecuteScalar();
                // username
                dbCmd = new SqlCommand("SELECT Value FROM Parameter WHERE Keyword = 'DirectoryUsername'", conn);
                sUsername = (string)dbCmd.ExecuteScalar();
                // password
                dbCmd = new SqlCommand("SELECT Value FROM Parameter WHERE Keyword = 'DirectoryPassword'", conn);
                sPassword = (string)dbCmd.ExecuteScalar();

                // make sure all are valid
                if (sServer.Length == 0 || sUsername.Length == 0 || sPassword.Length == 0)
                {
                    throw new Exception("The information needed to access the enterprise directory has not been configured.");
                }

                // decrypt password
                sDecryptedPassword = DecryptPassword(sPassword);


                // create a DirectoryEntry object, attempt to open a connection
                dirEntry = new DirectoryEntry("LDAP://" + sServer, sUsername, sDecryptedPassword);
                return dirEntry;
            }
            catch (Exception exc)
            {
                // Every failure, including the configuration message above, is rewrapped so
                // callers get one message with the cause as the inner exception.
                throw new Exception(Strings.FKEUtility_273, exc);
            }
            finally
            {
                // The database is needed only to read settings; the returned DirectoryEntry does
                // not depend on this connection staying open.
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Converts a byte array of a SID to a string that is readable format.
        /// </summary>
        /// <param name="sidBytes">SID stored as a byte array.</param>
        /// <returns></returns>
        public static string ConvertByteToStringSid(byte[] sidBytes)
        {
            IntPtr pstr;
            // The native call allocates the string buffer itself; it must be released with
            // LocalFree, which is why the conversion sits in a try/finally.
            if (!ConvertSidToStringSid(sidBytes, out pstr))
            {
                // Win32Exception with no arguments picks up the last error recorded by the failed
                // call, which SetLastError = true preserves.
                throw new Win32Exception();
            }
            try
            {
                return Marshal.PtrToStringAuto(pstr);
            }
            finally
            {
                LocalFree(pstr);
            }
        }

        /// <summary>
        /// Take an encoded password, as we would from the database's registry, and decrypt it. Throws an
        /// exception if a problem is encountered.
        /// </summary>
        /// <param name="encodedPassword">Base64 converted, 3DES encrypted password string.</param>
        /// <returns>Plaintext password on success.</returns>
        public static string DecryptPassword(string encodedPassword)
        {
            byte[] encryptedPasswordBytes;
            string encryptedPassword;
            string decryptedPassword = "";
            string err = "";

            // first, decode from base64
            encryptedPasswordBytes = Convert.FromBase64String(encodedPassword);

            unsafe
            {
                // The decoded bytes are read in place as a null-terminated UTF-16 string, so the
                // Base64 payload must carry Unicode text; reading stops at the first pair of zero
                // bytes.
                fixed (byte* convertedPassword = encryptedPasswordBytes)
                {
                    IntPtr strUnicode = new IntPtr((void*)convertedPassword);
                    encryptedPassword = Marshal.PtrToStringUni(strUnicode);
                }
            }


            // allocate enough room for password we decrypt
            decryptedPassword = new string('0', encryptedPassword.Length);
            // decrypt it
            err = Utility.DecryptString(encryptedPassword, ref decryptedPassword);
            // A non-empty return string is the error text; an empty one means success.
            if (err.Length > 0)
            {
                throw new Exception(Strings.FKEUtility_274 + err);
            }

            return decryptedPassword;
        }

        /// <summary>
        /// Read a parameter value from the database.
        /// </summary>
        /// <param name="attributeName">Name of the parameter to read.</param>
        /// <returns></returns>
        public static string GetParameterFromDatabase(string attributeName)
        {
            SqlConnection sqlConn = null;
            SqlCommand cmd = null;
            string value = "";

            try
            {
                // connect to database and check authentication - read key from database
                sqlConn = OpenDatabase();
                cmd = new SqlCommand("SELECT Value FROM Parameter WHERE Keyword = @Keyword", sqlConn);
                // A null name is sent as an empty keyword rather than as a null parameter.
                cmd.Parameters.AddWithValue("@Keyword", attributeName ?? "");
                value = (string)cmd.ExecuteScalar();

                return value;
            }
            catch (Exception exc)
            {
                Type ex = exc.GetType();

                string sError;

                sError = Strings.FKEUtility_276 + attributeName + "'. ";

                // add the command as additional information to the exception
                if (ex == typeof(SqlException))
                {
                    if (cmd != null)
                    {
                        sError = sError + Strings.FKEUtility_277 + cmd.CommandText + "'. ";
                    }
                }

                throw new Exception(sError, exc);
            }
            finally
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
        }

        //
        // GROUPS and ACCESS CONTROL
        //

        /// <summary>
        /// A helper function to retrieve the list of groups that a given container has, recursively. Used to count the
        /// number of groups.
        /// </summary>
        /// <param name="container">DirectoryEntry to search</param>
        /// <param name="groups">A preallocated ArrayList of DirectoryObject structs which will be filled with the group information</param>
        public static void ListGroupsInContainer(DirectoryEntry container, ref System.Collections.ArrayList groups)
        {
            DirectoryObject obj = null;
            string sClass = "";
            string sName = "";
            int iType = 0;
            string[] tokens = null;
            DirectoryEntries children;

            try
            {
                if (container == null)
                {
                    return;
                }

                // recursively search through every child of this entry
                children = container.Children;
                foreach (DirectoryEntry child in children)
                {
                    // grab the group name from the CN
                    tokens = child.Name.Split(new char[] { '=' });
                    if (tokens.Length == 2)
                    {
                        // Backslash escapes from the relative name are dropped so the stored name
                        // matches the plain group name.
                        sName = tokens[1].Replace("\\", "");
                        //
                        // reset object type
                        if (child.Properties["objectClass"].Contains("group"))
                        {
                            sClass = "group";
                        }
                        else if (child.Properties["objectClass"].Contains("user"))
                        {
                            sClass = "user";
                        }
                        else if (child.Properties["objectClass"].Contains("organizationalUnit"))
                        {
                            sClass = "OU";
                        }
                        else
                        {
                            sClass = "";
                        }

                        // process any groups
                        if (sClass == "group")
                        {
                            iType = (int)child.Properties["groupType"][0];
                            // Only groups with the security-enabled bit set are kept; distribution
                            // groups are ignored.
                            if ((iType & Convert.ToInt64("0x80000000", 16)) != 0)     // security enabled group
                            {
                                obj = new DirectoryObject();
                                //
                                obj.Type = sClass;
                                obj.Name = sName;
                                obj.GUID = child.Guid.ToString();
                                obj.SID = ConvertByteToStringSid((byte[])child.Properties["objectSID"][0]);
                                // USN is always stored as zero for groups found here.
                                obj.USN = 0;
                                //
                                groups.Add(obj);
                            }
                        }
                        else if (sClass.ToLower() == "ou")
                        {
                            // process any links we've found
                            ListGroupsInContainer(child, ref groups);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The message is built from the container being walked, so a failure deep in the
                // tree names the innermost container.
                string sMessage = string.Format(Strings.FKEUtility_288, container.Name);

                throw new Exception(sMessage, exc);
            }
        }

        /// <summary>
        /// A quick wrapper call that can be used to open up the database from any calling function. Handles decrypting the database
        /// password as needed. The caller must close the returned SqlConnection object.
        /// </summary>
        /// <returns>An open database connection, or an exception if there was a problem accessing the database.</returns>
        public static SqlConnection OpenDatabase()
        {
            SqlConnection sqlConn;
            RegistryKey sqlKey = null;
            // reg keys
            string sInstanceName;
            string sDatabase;
            string sConnection;

            try
            {
                // open up the database key
                sqlKey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_DATABASE_KEY);
                if (sqlKey == null)
                {
                    throw new Exception(Strings.FKEUtility_291);
                }

                // load subkeys
                sInstanceName = (string)sqlKey.GetValue("Server"); // Microsoft SQL Server instance
                if (sInstanceName == null || sInstanceName.Length == 0)
                {
                    throw new Exception(Strings.FKEUtility_293);
                }
                // get database name
                sDatabase = (string)sqlKey.GetValue("Database");
                if (sDatabase == null || sDatabase.Length == 0)
                {
                    throw new Exception(Strings.FKEUtility_295);
                }
                // get credentials - must be a user with db_owner and db_reader roles
                sConnection = (string)sqlKey.GetValue("FKAdminCredentials");
                if (sConnection == null || sConnection.Length == 0)
                {
                    throw new Exception(Strings.FKEUtility_297);
                }

                // check to see if the string has been encrypted
                if (sConnection.IndexOf("User ID=") < 0)
                {
                    sConnection = DecryptPassword(sConnection);
                }


                // open up the database
                sqlConn = new SqlConnection("data source=" + sInstanceName + ";database=" + sDatabase + ";" + sConnection);
                sqlConn.Open();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (sqlKey != null)
                {
                    sqlKey.Close();
                }
            }
            // The connection is returned open and becomes the caller's to close.
            return sqlConn;
        }

        /// <summary>
        /// Runs through all targets and refreshes any groups that have been setup as ForceGroups. 
        /// </summary>
        /// <returns>Returns whether or not we have refreshed the FKASeverGroups list and need to reload groups into the service.</returns>
        public static bool RefreshGroupsForOUs()
        {
            SqlConnection sqlConn = null;
            SqlCommand sqlCmd = null;
            SqlDataReader sqlReader = null;
            SqlTransaction trans = null;
            //
            bool bRefreshServer = false;
            ArrayList forceObjs = null;
            ArrayList objects = null;
            //
            int iObjID;
            DirectoryEntry deEnterpriseDirectory = null;
            DirectorySearcher searcher = null;
            string sFilter = "";
            //
            object result = null;
            //
            DirectoryObject objOU;

            try
            {
                // load up groups from database
                sqlConn = Utility.OpenDatabase();
                // Only OUs linked to a target policy are refreshed; an OU linked to several
                // policies appears once per link, so it is processed more than once.
                sqlCmd = new SqlCommand("SELECT do.ID, do.Name, do.GUID, do.USN FROM DirectoryObject AS do " +
                    "INNER JOIN TargetPolicy_DirectoryObject AS tpdo ON tpdo.ObjectID = do.ID WHERE Type = 'OU'", sqlConn);
                sqlReader = sqlCmd.ExecuteReader();

                forceObjs = new ArrayList();
                while (sqlReader.Read())
                {
                    objOU = new DirectoryObject();
                    objOU.ID = (int)sqlReader["ID"];
                    objOU.Type = "OU";
                    objOU.Name = (string)sqlReader["Name"];
                    objOU.GUID = (string)sqlReader["GUID"];
                    objOU.USN = (long)sqlReader["USN"];

                    forceObjs.Add(objOU);
                }
                // The reader must be closed before the transaction starts, since the same
                // connection cannot run other commands while a reader is open.
                sqlReader.Close();


                // open connection to enterprise directory
                deEnterpriseDirectory = ConnectToEnterpriseDirectory();

                // start a transaction
                trans = sqlConn.BeginTransaction(IsolationLevel.RepeatableRead, "DirectoryObjects");

                // for each ForceObject, first delete its association with any directory objects, then search 
                // it for the most current directory objects, rebuilding the relationship as we find them
                //
                // bind command to transaction
                sqlCmd = sqlConn.CreateCommand();
                // Every command on a connection with a pending transaction must be bound to it, so
                // one command object is reused with changing text.
                sqlCmd.Transaction = trans;

                foreach (DirectoryObject fo in forceObjs)
                {
                    // clear any existing directory object relationships
                    sqlCmd.CommandText = "DELETE FROM DirectoryObject_DirectoryObject WHERE ParentID = " + fo.ID;
                    sqlCmd.ExecuteNonQuery();

                    // create searcher
                    searcher = new DirectorySearcher(deEnterpriseDirectory);
                    // The OU is located by name alone; FindOne returns the first match, so OUs
                    // sharing a name elsewhere in the tree can be confused, and no match skips
                    // the OU.
                    sFilter = "(ou=" + fo.Name + ")";
                    searcher.Filter = sFilter;
                    //
                    SearchResult result2 = searcher.FindOne();
                    if (result2 == null)
                    {
                        continue;
                    }
                    //
                    objects = new ArrayList();
                    ListGroupsInContainer(result2.GetDirectoryEntry(), ref objects);

                    // import found results
                    foreach (DirectoryObject obj in objects)
                    {
                        sqlCmd.CommandText = "SELECT ID FROM DirectoryObject WHERE GUID = '" + obj.GUID + "'";
                        result = sqlCmd.ExecuteScalar();
                        //
                        if (result == null)     // we haven't imported the group yet, insert it now
                        {
                            // Names have quotes doubled; GUID and SID come from the directory in
                            // fixed formats and are inserted as they are.
                            sqlCmd.CommandText = @"INSERT INTO DirectoryObject (Type, Name, GUID, SID, USN ) VALUES ('" +
                                obj.Type + "', '" + obj.Name.Replace("'", "''") + "', '" + obj.GUID + "', '" + obj.SID + "', " +
                                obj.USN + @" )";
                            sqlCmd.ExecuteNonQuery();
                            //
                            sqlCmd.CommandText = "SELECT ID FROM DirectoryObject WHERE GUID = '" + obj.GUID + "'";
                            iObjID = (int)sqlCmd.ExecuteScalar();

                            // A newly imported group means the server's group list must be
                            // reloaded.
                            bRefreshServer = true;
                        }
                        else        // update USN, etc
                        {
                            iObjID = (int)result;
                            //
                            sqlCmd.CommandText = "UPDATE DirectoryObject SET Name = '" + obj.Name.Replace("'", "''") +
                                "', USN = " + obj.USN + " WHERE GUID = '" + obj.GUID + "' ";
                            sqlCmd.ExecuteNonQuery();
                        }

                        // associate object with forced parent
                        sqlCmd.CommandText = "IF NOT EXISTS (SELECT * FROM DirectoryObject_DirectoryObject WHERE ParentID = " + fo.ID + 
                            " AND ChildID = " + iObjID.ToString() + ") INSERT INTO DirectoryObject_DirectoryObject (ParentID, ChildID ) VALUES (" +
                            fo.ID + ", " + iObjID.ToString() + " )";
                        sqlCmd.ExecuteNonQuery();
                    }
                }

                // commit the transaction
                trans.Commit();
                // After commit the transaction is cleared; the pruning below runs outside it and
                // is not rolled back with it.
                trans = null;       // set it to null so it doesn't rollback if we have exceptions


                // remove any directory objects that are no longer referenced
                if (RemoveUnusedDirectoryObjects(sqlConn) == true)
                {
                    bRefreshServer = true;
                }


                // update parameters
                Utility.SetParameterInDatabase("DirectoryLastUpdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                return bRefreshServer;
            }
            catch (Exception exc)
            {
                throw new Exception("Failed to refresh groups for organizational units in Active Directory.", exc);
            }
            finally
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
                if (sqlReader != null)
                {
                    sqlReader.Close();
                }
                if (searcher != null)
                {
                    searcher.Dispose();
                }
            }
        }

        /// <summary>
        /// Searches the database for any stale or unused groups or organizational units, and removes them to keep memory down.
        /// </summary>
        /// <param name="sqlConn">An open SqlConnection.</param>
        /// <returns>True if anything was deleted, otherwise false.</returns>
        public static bool RemoveUnusedDirectoryObjects(SqlConnection sqlConn)
        {
            SqlCommand sqlCmd = null;
            bool bReturn = false;

            try
            {
                // first, remove any object mappings that don't have a target mapping
                sqlCmd = new SqlCommand("DELETE FROM DirectoryObject_DirectoryObject WHERE ParentID NOT IN " +
                    "(SELECT ObjectID FROM TargetPolicy_DirectoryObject) ", sqlConn);
                sqlCmd.ExecuteNonQuery();

                // now, delete any directory objects that don't have mappings to targets and are not a member of another group. This typically wipes
                // out a lot of stuff
                sqlCmd = new SqlCommand("DELETE FROM DirectoryObject WHERE ID NOT IN (SELECT ObjectID FROM TargetPolicy_DirectoryObject) AND " +
                    "ID NOT IN (SELECT ChildID FROM DirectoryObject_DirectoryObject) ", sqlConn);
                // Only removed objects, not removed links, count as a change that needs a server
                // reload.
                if (sqlCmd.ExecuteNonQuery() > 0)
                {
                    bReturn = true;
                }

                return bReturn;
            }
            catch (Exception exc)
            {
                throw new Exception("Failed to remove unsed groups or organizational units from the database.", exc);
            }
        }

        /// <summary>
        /// Write a parameter value to the database. Throws an exception if a problem is encountered.
        /// </summary>
        /// <param name="attributeName">Name of the parameter to write.</param>
        /// <param name="attributeValue">Value to set.</param>
        /// <returns>The result returned by the update command.</returns>
        public static string SetParameterInDatabase(string attributeName, string attributeValue)
        {
            SqlConnection sqlConn = null;
            SqlCommand cmd = null;

            try
            {
                // open the database and write the value
                sqlConn = OpenDatabase();
                cmd = new SqlCommand("UPDATE Parameter SET Value = @Value WHERE Keyword = @Keyword", sqlConn);
                cmd.Parameters.AddWithValue("@Value", attributeValue);
                cmd.Parameters.AddWithValue("@Keyword", attributeName ?? "");
                // An UPDATE returns no result set, so ExecuteScalar yields null and the method
                // normally returns null; a missing keyword is not inserted and raises no error.
                attributeValue = (string)cmd.ExecuteScalar();

                return attributeValue;
            }
            catch (Exception exc)
            {
                Type ex = exc.GetType();

                string sError;

                sError = Strings.FKEUtility_327 + attributeName + "'. ";

                if (ex == typeof(SqlException))
                {
                    if (cmd != null)
                    {
                        sError = sError + Strings.FKEUtility_277 + cmd.CommandText + "'. ";
                    }
                }

                throw new Exception(sError, exc);
            }
            finally
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
        }


        /// <summary>
        /// Creates a new instance of Utility.
        /// </summary>
        public Utility()
        {
        }

        /// <summary>
        /// An Active Directory object (either a group or an organizational unit).
        /// </summary>
        public class DirectoryObject
        {
            public int ID = 0;
            public string Type = "";
            public string Name = "";
            public string GUID = "";
            public string SID = "";
            public long USN = 0;

            public DirectoryObject()
            {
            }
        }
    }
}
