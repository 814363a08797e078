using System;
using System.Resources;
using System.Windows.Forms;

namespace FKUtility
{
	/// <summary>
	/// The start of FKUtility.exe: the program's strings, and Main, which shows its one form,
	/// DeleteRepository.
	/// </summary>
	public class Form1
	{
		public static ResourceManager rmStrings = new ResourceManager("FKUtility.Strings", typeof(Form1).Assembly);

		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new DeleteRepository());
		}
	}
}
