/*
 * Holds one flag's settings: text fields to compare requests against, display options, and
 * switches for totals. The constructor sets every text field except the display ones to null.
 * Counter totals a flag only when ComputeHitTotal or ComputeSessionTotal is set.
 */
using System;

namespace LogViewLib{
	/// <summary>
	/// Summary description for FlagDefinition.
	/// </summary>
	[Serializable]
	public class FlagDefinition
	{
		public string Name;
		public string Description;
		public string Url;
		public string Method;
		public string QueryString;
		public string ParameterName;
		public string ParameterValue;
		public string Referer;
		public string Status;
		public bool Script;
		public bool Display;
		public string DisplayCode;
		public bool DisplayReferer;
		public bool DoNotSave;
		public bool ComputeHitTotal;
		public bool ComputeSessionTotal;
		public bool IndentifiesPage;

		public FlagDefinition()
		{
			Url=null;
			Method=null;
			QueryString=null;
			ParameterName=null;
			ParameterValue=null;
			Referer=null;
			Status=null;
			Script=false;
		}
	}
}
