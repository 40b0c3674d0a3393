 /*
  * Pairs a text with a ChannelBase command; Clone rebuilds the pair from Text and Command only, so
  * a clone's Index is 0.
  */
 using System;


namespace Certificates
{
	internal class CommandCopy : CloneableObject
	{
		public ChannelBase Command;
		public int Index;
		public string Text="";
		
		public CommandCopy(string text, ChannelBase command)
		{
			Text=text;
			Command=command;
		}
		public string GetTextOrEmpty()
		{
			if(Text!=null)
				return Text;
			return "";
		}
		#region ICloneable 成员
		public override object Clone()
		{
			return new CommandCopy(Text,Command);
		}

		#endregion
	}
}
