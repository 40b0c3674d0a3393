using System;
using System.Configuration.Install;
using System.Management;
using System.ServiceProcess;
using System.Web.Security;
using System.Windows.Forms;

namespace Cryptography.Internal
{
    public class TimestampedRecorder : RecorderBase
    {
		private bool enabled;

		protected bool autoStamp;

		public TimestampedRecorder(RecordSource source, RecordOptions options) : base(source, options)
		{
		}

		public bool Enabled
		{
			get
			{
				return this.enabled;
			}
			set
			{
				this.enabled = value;
			}
		}

		/// <summary>
		/// Goes straight to the base write, bypassing the autoStamp check in the override.
		/// </summary>
		public void WriteBase(string name, string value, long length, bool force, ref DateTime time, ref long position)
		{
			base.Write(name, value, length, force, ref time, ref position);
		}

		public override void Write(string name, string value, long length, bool force, ref DateTime time, ref long position)
		{
			// Unforced writes with autoStamp set only stamp local time; the base write is skipped,
			// so position stays unchanged.
			if (!force && this.autoStamp)
			{
				time = DateTime.Now;
				return;
			}
			base.Write(name, value, length, force, ref time, ref position);
		}
	}
}
