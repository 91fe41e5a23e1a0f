using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace ZalveNor
{
	/// <summary>
	/// Mutable public fields; the only constructor assigns every one, so these initial values never
	/// survive construction.
	/// </summary>
	public class StatusRecord
	{
		public string Description=null;
		public DateTime StartDate=new DateTime();
		public bool IsEnabled=false;
		public bool IsReadOnly=false;
		public bool IsHidden=false;


		public StatusRecord(string description, DateTime startDate, bool isEnabled, bool isReadOnly, bool isHidden)
		{
			Description=description;
			StartDate=startDate;
			IsEnabled=isEnabled;
			IsReadOnly=isReadOnly;
			IsHidden=isHidden;
		}
	}
}
