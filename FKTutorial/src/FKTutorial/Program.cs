/*
 * Starts the tutorial. It first reads the command-line switches into the shared `edition` and
 * `configuration` fields, then applies a UI culture from the registry. If no edition was given, it
 * takes one from the stored license key. Last, it runs the Tutorial form, which reads both fields.
 * A bad command line shows an error box and ends with exit code 1; any other failure during
 * startup is swallowed and the form still runs.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32; // registry functions
using EvviRix;
using System.Threading;
using System.Globalization;
using System.Reflection;
using System.Resources;


namespace FKTutorial
{
    public static class Program
    {
        /// <summary>
        /// Holds one upper-case letter ("L", "P" or "C") once Main finishes normally; it stays
        /// empty only if startup failed. The form treats any value other than "L" or "C" as the
        /// professional edition.
        /// </summary>
        public static String edition = "";
        /// <summary>
        /// Set by the config, configure or configuration switch; the form uses it only to choose
        /// the Skip button's caption on the last frame.
        /// </summary>
        public static Boolean configuration = false;
        
        [STAThread]
        static Int32 Main(String[] args)
        {
            try
            {
                try
                {
                    ParseCommandOptions(args);
                }
                catch (Exception x)
                {
                    // The parser has no way to return a status, so each of its errors arrives here
                    // as an exception; its message is shown inside the Program_2 template.
                    ResourceManager rmStrings = new ResourceManager("FKTutorial.Strings", Assembly.GetExecutingAssembly());
                    MessageBox.Show(String.Format(rmStrings.GetString("Program_2"), x.Message), 
                        rmStrings.GetString("Program_3"),
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.Error);
                    return (1);
                }

                // Runs after argument parsing, so a valid Culture value here replaces a culture
                // chosen with -language.
                String sCultureString = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + Branding.RegistryPath + @"\Parameters", "Culture", "");
                // Only 2- or 5-character names such as "de" or "de-DE" are applied; any other
                // value, or a missing one, keeps the current culture.
                if (sCultureString != null && (sCultureString.Length == 2 || sCultureString.Length == 5))
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(sCultureString);

                if (edition.Length == 0)
                {
                    // Used only when no -edition switch was given. The first character of the key
                    // picks the edition, for example a key starting "p" gives "P".
                    String s = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + Branding.RegistryPath + @"\Licenses\Keys", "FKLicKey", "");
                    if (s != null && s.Length > 0)
                    {
                        edition = s.Substring(0, 1).ToUpper();
                        // A server key is treated as the corporate edition, and a missing or empty
                        // key also defaults to corporate.
                        if (edition == "E")    // Server
                            edition = "C";
                    }
                    else
                        edition = "C";
                }
            }
            catch
            {
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Tutorial());

            return (0);
        }

        /// <summary>
        /// Each argument must start with '-' or '/'; matching of the switch name ignores case. Any
        /// bad switch throws with the whole command line rebuilt, so the message shows everything
        /// that was typed.
        /// </summary>
        static void ParseCommandOptions(String[] args)
        {
            String sCommandLine = "";
            String sOption = "";
            ResourceManager rmStrings = new ResourceManager("FKTutorial.Strings", Assembly.GetExecutingAssembly());

            for (int i = 0; i < args.Length; i++)
                sCommandLine = sCommandLine + ((sCommandLine.Length > 0) ? " " : "") + args[i];

            for (int i = 0; i < args.Length; i++)
            {
                String sArg = args[i];
                if (sArg[0] == '-' || sArg[0] == '/')
                {
                    String sHyphenOption = sArg.Substring(1).ToLower();

                    switch (sHyphenOption)
                    {
                        case "language":
                            // Reads the next argument as the switch's value, so a trailing
                            // -language with nothing after it throws an index exception, which
                            // Main reports like any other bad switch.
                            i++;
                            sOption = args[i];
                            // Accepts the same 2- or 5-character culture names as the registry
                            // setting.
                            if (sOption.Length != 2 && sOption.Length != 5)
                                throw new Exception(String.Format(rmStrings.GetString("Program_1"), sCommandLine));

                            Thread.CurrentThread.CurrentUICulture = new CultureInfo(sOption);
                            break;
                        case "edition":
                            i++;
                            sOption = args[i];
                            if (sOption.Length == 0)
                                throw new Exception(String.Format(rmStrings.GetString("Program_1"), sCommandLine));

                            // Only the first letter counts, so "-edition pro" gives "P". The check
                            // that follows rejects any letter other than L, P or C.
                            edition = sOption.ToUpper().Substring(0, 1);
                            if (edition != "L" && edition != "P" && edition != "C")
                                throw new Exception(String.Format(rmStrings.GetString("Program_1"), sCommandLine));
                            
                            break;
                        case "config":
                        case "configure":
                        case "configuration":
                            configuration = true;
                            break;
                        default:
                            throw new Exception(String.Format(rmStrings.GetString("Program_1"), sCommandLine));
                    }
                }
                else
                    throw new Exception(String.Format(rmStrings.GetString("Program_1"), sCommandLine));
            }
        }
    }
}
