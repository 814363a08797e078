using System;
using EvviRix;
using System.Windows.Forms;
using System.Runtime.Remoting;

namespace fkcmd {
  class CommandRunner {
    const string gsProgramName = "fkcmd";
    static ulong giVerbose = 0;

    /// <summary>
    /// This is analogous to main() for a command line utility.
    /// </summary>
    /// <param name="args">array of strings given on the command line </param>
    /// <returns> 0 on success, 1 on error </returns>

    [STAThread]
    static int Main(string[] args) {
      FKDriver fkdr = new FKDriver();
      String gotten;
      bool bErr = false;
      const int OK = 0, err = 1;
      int rval = OK;

      // This read is replaced whenever the driver call succeeds.
      gotten = fkdr.gsResults;

      if (args.Length == 0) {
        Usage();
        return err;
      }

      /* check for help args, invalid args and valid args */
      for (int nx = 0; nx < args.Length; nx++) {
        string arg = args[nx];
        // Only two-character args starting with '-' or '/' count as options; anything else is
        // passed as part of the command.
        if (arg.Length == 2 && ((arg[0] == '-') || (arg[0] == '/'))) {
          switch (char.ToLower(arg[1])) {
            case '?':
            case 'h':
              Usage();
              return err;
            case 'v':
              /* -V does not record verbosity option */
              if (arg[1] == 'V') {
                Console.WriteLine(gsProgramName + " Version " + Branding.VersionString(Application.ProductVersion));
                return err;
              } else {
                giVerbose++;
                // Blanking the slot keeps the flag out of the command, but String.Join still adds
                // its separator, so "-v Help" becomes " Help".
                args[nx] = ""; /* remove verbose from string */
              }
              break;
            default:
              Usage();
              return err;
          }
        }
      }

      string s = String.Join(" ", args);

      if (giVerbose > 0)
        Console.WriteLine("Executing command: " + s);

      try {
        bErr = ! fkdr.ExecuteCommand(s);
      } catch (Exception e) {
        Console.WriteLine("DeviceIoControl failed: " + e.Message);
        return err;
      }

      /* empty results are the same as DeviceIoControl failure... */
      if (!bErr) {
        gotten = fkdr.gsResults;
        bErr = (gotten.Length == 0 || gotten[0] == '?');
      }

      // When bErr is true a '?' reply is still printed in full, and the exit status is 1 for it.
      if (bErr)
        rval = err;
      if ((!bErr) && (gotten[0] != '+')) {
        Console.WriteLine("Unknown response (should start with ? or +): " + gotten);
        return err;
      }

      if (!bErr && giVerbose == 0) {
        // Outside verbose mode the first reply line (the '+' status line) is dropped; IndexOf
        // gives -1 with no newline, so idx 0 keeps the whole reply.
        int idx = gotten.IndexOf("\n") + 1;
        gotten = gotten.Substring(idx);
      }

      fkdr.Close();
      Console.WriteLine(gotten.Trim());
      if (giVerbose > 0)
        Console.WriteLine("Exiting with status " + rval);
      return rval;
    }


    static void Usage() {
      Console.WriteLine("\n" +
        "{0} Version " + Branding.VersionString(Application.ProductVersion) + " - {1} Command Line Utility.  Usage:\n\n" +
        "  {0} [-v] <Command>\n" +
        "  {0} -h | -?\n" +
        "  {0} -V\n\n" +
        "  -h or -? = display this help text\n" +
        "  -v = increase verbosity\n" +
        "  -V = display version and exit\n\n" +
        "  <Command> is any valid driver command stream command, e.g., \"Help\".\n\n",
        gsProgramName,
        Branding.ShortProductName);
    }
  }
}
