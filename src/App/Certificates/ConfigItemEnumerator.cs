/*
 * Provides a typed enumerator for ConfigItem over a non-generic one. It converts each inner
 * element through a delegate from the owning list whenever Current is read, and keeps null as
 * null. Moving and resetting are forwarded, so its position always matches the inner enumerator.
 */
using System;
using System.Collections;
using Sftp;
using Collections;
using System.Collections.Generic;

namespace App.Certificates
{
    public class ConfigItemEnumerator : IEnumerator<ConfigItem>, IDisposable, IEnumerator
    {
        private IEnumerator _inner;
        private Converter _converter;

        internal ConfigItemEnumerator(IEnumerator inner, Converter converter)
        {
            _inner = inner;
            _converter = converter;
        }

        protected object ConvertCurrent(object item)
        {
            if (item == null)
            {
                return null;
            }

            return _converter(item);
        }

        public ConfigItem Current
        {
            get
            {
                return (ConfigItem)ConvertCurrent(_inner.Current);
            }
        }

        object IEnumerator.Current
        {
            get
            {
                return ConvertCurrent(_inner.Current);
            }
        }

        public bool MoveNext()
        {
            return _inner.MoveNext();
        }

        public void Reset()
        {
            _inner.Reset();
        }
        
        /// <summary>
        /// Releases only this wrapper's reference; the inner enumerator is not disposed.
        /// </summary>
        public void Dispose()
        {
            _inner = null;
        }
    }
}
