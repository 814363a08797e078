// Members of classes that other issues bring into the build (FKSync, FKEnterprise, FKFilename, the
// pipe classes, Privilege, the codec half of FKTargets), given here only as far as the data layer
// calls them so that it builds and runs meanwhile. Each part goes when the file that defines its
// class comes into the build (the compiler then reports the second definition).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace EvviRix
{
    public class FKFilename
    {
        public bool IsVersionName;
        public DateTime TimestampLocal;

        public FKFilename(string sPath)
        {
            throw new NotImplementedException("FKFilename");
        }

        public static uint FKNameHash(string s)
        {
            if (s == null) return 0xffffffff;
            uint iSum = 0;
            foreach (char c in s)
                iSum = iSum * 131 + Convert.ToUInt32(c >= 'a' && c <= 'z' ? Char.ToUpper(c) : c);
            return iSum;
        }

        public const string TIMESTAMP_FORMAT = @"yyyy\-MM\-dd\_HH\.mm\.ss\.fff";

        public static string FilenameTimestamp(DateTime dTimestamp)
        {
            return dTimestamp.ToString(FKFilename.TIMESTAMP_FORMAT);
        }

        public static string PrettyTimestamp(DateTime dTimestamp)
        {
            string sFormat = System.Globalization.DateTimeFormatInfo.CurrentInfo.FullDateTimePattern;
            return dTimestamp.ToString(sFormat.Replace("dddd", "ddd").Replace("MMMM", "MMM"));
        }

        public static bool IsNumeric(string s)
        {
            foreach (char c in s)
                if (!Char.IsDigit(c)) return false;
            return true;
        }
    }
}
