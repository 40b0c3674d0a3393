/*
 * Holds two strings that are read and written as generalized times inside one SEQUENCE, first then
 * second; the attribute certificate bodies use it for their pair of times.
 */
using System;

namespace Sftp
{
	internal class TextPair
	{
		public String FirstText = "";


		public String SecondText = "";


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			FirstText = reader.ReadGeneralizedTimeString();
			SecondText = reader.ReadGeneralizedTimeString();
			reader.EndSequence();
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			writer.WriteGeneralizedTime(FirstText);
			writer.WriteGeneralizedTime(SecondText);
			writer.EndSequence();
		}
	}

}
