/*
 * Holds one HTTP cookie's name, value and attributes, built either from semicolon-separated header
 * text by Parse or directly through the constructors, which all pass through the seven-argument
 * one. Parsed cookies are marked non-session, while the shorter constructors default every
 * attribute to an empty string and mark the cookie as a session cookie. Equality ignores the
 * value: it compares name, domain and path, or only the name when compared against a string.
 */
using System;
namespace Certificates
{
    internal class Cookie : CloneableObject
    {
        private string domain;
        private string expires;
        private string name;
        private string path;
        private bool secure;
        private string value;
        private bool session;
        /// <summary>
        /// The first pair supplies name and value. Expires, domain and path are looked up by
        /// attribute name, and secure counts as set whenever its name appears at all. Returns null
        /// when the text yields no pairs.
        /// </summary>
        public static Cookie Parse(string text)
        {
            Asn1Io.ChunkList pairs = NameValuePair.ParseSemicolonList(text);
            if (pairs.Count > 0)
            {
                NameValuePair first = (NameValuePair)pairs[0];
                string cookieName = first.GetName();
                string cookieValue = first.GetValue();
                string cookieExpires = NameValuePair.FindValue(pairs, "expires");
                string cookieDomain = NameValuePair.FindValue(pairs, "domain");
                string cookiePath = NameValuePair.FindValue(pairs, "path");
                bool cookieSecure = NameValuePair.ContainsName(pairs, "secure");
                return new Cookie(cookieName, cookieValue, cookieExpires, cookieDomain, cookiePath, cookieSecure, false);
            }
            return null;
        }
        public Cookie() : this("", "", "", "", "", false, true)
        {
        }
        public Cookie(string name, string value) : this(name, value, "", "", "", false, true)
        {
        }
        public Cookie(string name, string value, string expires, string domain, string path, bool secure, bool session)
        {
            this.name = name;
            this.value = value;
            this.expires = expires;
            this.domain = domain;
            this.path = path;
            this.secure = secure;
            this.session = session;
        }
        public string GetName()
        {
            return this.name;
        }
        public string GetValue()
        {
            return this.value;
        }
        public string GetExpires()
        {
            return this.expires;
        }
        public string GetDomain()
        {
            return this.domain;
        }
        public string GetPath()
        {
            return this.path;
        }
        public bool IsSecure()
        {
            return this.secure;
        }
        public void SetName(string name)
        {
            this.name = name;
        }
        public void SetValue(string value)
        {
            this.value = value;
        }
        public bool IsSession()
        {
            return this.session;
        }
        /// <summary>
        /// A string argument matches on name alone. A Cookie matches on name, domain and path, so
        /// two cookies differing only in value, expires or secure compare equal.
        /// </summary>
        public override bool IsEqualTo(object other)
        {
            if (other is string)
            {
                return this.name.Equals((string)other);
            }
            if (other is Cookie)
            {
                Cookie cookie = (Cookie)other;
                return this.name.Equals(cookie.name) && this.domain.Equals(cookie.domain) && this.path.Equals(cookie.path);
            }
            return base.IsEqualTo(other);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        public override string ToString()
        {
            return this.name + "=" + this.value;
        }
        /// <summary>
        /// This is a shallow copy, but the fields are only strings and bools, so the copy shares no
        /// mutable state with the original.
        /// </summary>
        public override object Clone()
        {
            return base.MemberwiseClone();
        }
    }
}
