namespace Sftp
{
	using System;

	internal abstract class CloneableBase : NetConstants, ICloneable {

		/// <summary>
		/// A shallow copy: reference fields are shared with the original.
		/// </summary>
		public virtual object Clone() {
			return MemberwiseClone();
		}

		public virtual bool IsEqualTo(object obj) {
			return base.Equals(obj);
		}

		public override int GetHashCode() {
			return base.GetHashCode();
		}

		/// <summary>  Returns string representation of this data unit. </summary>
		public virtual string GetLabel() {
			// The base returns null, so callers must allow for it unless a subclass overrides
			// this.
			return null;
		}
		
		/// <summary> Copies the properties from the given object. </summary>
		public virtual void CopyFrom(CloneableBase source) {}
	}
}
