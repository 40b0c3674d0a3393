/*
 * Supplies overridable defaults: a memberwise copy, the base class's equality and hash, a null key
 * and a CopyFrom that does nothing.
 */
using System;

namespace Certificates
{
	/// <summary>
	/// Base class for cloneable objects.
	/// </summary>
	internal abstract class CloneableObject : LineEndings, ICloneable
	{
		public virtual object Clone()
		{
			// Reference fields end up shared between the original and the copy, not duplicated.
			return this.MemberwiseClone();
		}

		public virtual bool IsEqualTo(object value)
		{
			return base.Equals(value);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public virtual string GetKey()
		{
			return null;
		}

		public virtual void CopyFrom(CloneableObject other)
		{
		}
	}
}
