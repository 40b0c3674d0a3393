/*
 * Wraps an IConfigSource as a read-only object suited to designers. Each property getter queries
 * the source on every read and rethrows a CryptoException as ProviderException, which this file
 * aliases to VirtualDriveException. The item owns its source and disposes it when the item itself
 * is disposed. Clone asks the source for its own copy. Description queries are forwarded only when
 * the source implements IDescribable.
 */
using System;
using Sftp;
using Collections;
using System.ComponentModel;
using ProviderException = App.Certificates.VirtualDriveException;

namespace App.Certificates
{
    /// <summary>
    /// ExpandableObjectConverter lets a property grid expand the item to show its properties.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class ConfigItem : ICloneable, IDisposable, IDescribable
    {
        private IConfigSource _source;

        internal ConfigItem(IConfigSource source)
        {
            _source = source;
        }

        internal IConfigSource GetSource()
        {
            return _source;
        }

        /// <summary>
        /// DefaultValue only informs designers. The actual value is fetched from GetProcessId on
        /// every read.
        /// </summary>
        [DefaultValue(0)]
        public int Id
        {
            get {
                try {
                    return _source.GetProcessId();
                } catch (CryptoException ex) {
                    // Only CryptoException is translated; other exception types from the source
                    // pass through unchanged.
                    throw new ProviderException(ex);
                }
            }

        }

        [DefaultValue(false)]
        public bool IsEnabled
        {
            get {
                try {
                    return _source.IncludesChildProcesses();
                } catch (CryptoException ex) {
                    throw new ProviderException(ex);
                }
            }

        }

        [DefaultValue(0)]
        public int Level
        {
            get {
                try {
                    return _source.GetDesiredAccess();
                } catch (CryptoException ex) {
                    throw new ProviderException(ex);
                }
            }

        }

        [DefaultValue("")]
        public string Label
        {
            get {
                try {
                    return _source.GetProcessName();
                } catch (CryptoException ex) {
                    throw new ProviderException(ex);
                }
            }

        }

        public void Dispose()
        {
            // The source is disposed only when it implements IDisposable, but the reference is
            // cleared either way, so later getters and Clone no longer reach it.
            if (_source != null && _source is IDisposable)
            {
                ((IDisposable)_source).Dispose();
            }
            _source = null;
        }

        public object Clone()
        {
            // The depth of the copy depends on CloneSource, and its result must be an
            // IConfigSource or the cast throws.
            return new ConfigItem((IConfigSource)_source.CloneSource());
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public string[] GetNames()
        {
            if (_source is IDescribable) {
                return ((IDescribable)_source).GetNames();
            }
            // A source without IDescribable yields an empty array rather than null.
            return new string[0];
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsSupported()
        {
            // The check short-circuits, so a source without IDescribable reports false without
            // being queried.
            return _source is IDescribable && ((IDescribable)_source).IsSupported();
        }
    }
}
