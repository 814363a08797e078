using System;
using System.Collections.Generic;

namespace EvviRix
{
    /// <summary>
    /// A user from a SID list "UserSID,GroupSID,...": the first SID is the user, the others its
    /// groups. Username and Domain are filled in by whoever looks the SID up.
    /// </summary>
    public class UserInfo
    {
        public string UserSID = "";
        public List<string> GroupSIDs = new List<string>();
        public string Username = "";
        public string Domain = "";

        public UserInfo(string sSIDList)
        {
            string[] asSIDs = sSIDList.Split(',');
            UserSID = asSIDs[0];
            for (int i = 1; i < asSIDs.Length; i++)
            {
                if (asSIDs[i].Length > 0)
                    GroupSIDs.Add(asSIDs[i]);
            }
        }
    }
}
