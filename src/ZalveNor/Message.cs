using System.Windows.Forms;

namespace ZalveNor
{
	/// <summary>
	/// A message box request queued on MainForm.MessageQueue and shown by ProcessMessages.
	/// </summary>
	public class Message
	{
		public string Caption = "";
		public string Text = "";
		public MessageBoxButtons Buttons = MessageBoxButtons.OK;
		public MessageBoxIcon Icon = MessageBoxIcon.None;
	}
}
