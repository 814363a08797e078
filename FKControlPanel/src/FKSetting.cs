using System.Collections;


namespace FKControlPanel
{
	/// <summary>
	/// A FKSetting enscapsulates the user supplied settings for what a DVR (AKA DVVS) agent should backup.
	/// All of the FK properties are optional.  Any that are not set by the user are set to their default for ddvroptions.exe export
	/// </summary>
	public class FKSetting
	{
		public string Ext;
		public EvviRix.FKSOURCE FKSource; //flags for the styles of backup.  
		public EvviRix.FKTYPE VerType;
		public int VerValue;
		public EvviRix.FKTYPE ResType;
		public int ResValue;
		public string Objects;  //user supplied semicolon seperated list of server objects to back up
		public EvviRix.FKPattern Exclusion;  //user supplied pattern to exclude processing

		public FKSetting()
		{
            FKSource = 0;

			//set default of off for versioning/restore points
			VerType = EvviRix.FKTYPE.None;
			ResType = EvviRix.FKTYPE.None;
            //VerValue, ResValue, and Objects use system defaults by default
		}

		//An IComparer sorter implementation we can use on our collection
		public class FKSettingCompare:IComparer 
		{
			int IComparer.Compare( object x, object y )
			{
				return string.Compare(((FKSetting)x).Ext, ((FKSetting)y).Ext);	
			}
		}

		//comparer that works on a string rather than FKSetting
		public class FKSettingExtCompare:IComparer
		{
			int IComparer.Compare( object x, object y )
			{
				return string.Compare(((FKSetting)x).Ext, (string)y);	
			}
		}
	
	}
}
