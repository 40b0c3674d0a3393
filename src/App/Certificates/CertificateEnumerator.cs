/*
 * Adapts a non-generic enumerator into a typed one for Certificate. Each read of Current passes
 * the inner element through a converter delegate supplied by the owning list, and null passes
 * through unchanged. MoveNext and Reset go straight to the inner enumerator, so position and
 * exhaustion follow it exactly.
 */
using System;
using System.Collections;
using Sftp;
using Collections;
using System.Collections.Generic;

namespace App.Certificates
{
    public class CertificateEnumerator : IEnumerator<Certificate>, IDisposable, IEnumerator
    {
        private IEnumerator _inner;
        private Converter _converter;

        internal CertificateEnumerator(IEnumerator inner, Converter converter)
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

        public Certificate Current
        {
            get
            {
                return (Certificate)ConvertCurrent(_inner.Current);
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
        /// Only drops the reference to the inner enumerator; the inner enumerator itself is not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            _inner = null;
        }
    }
}
