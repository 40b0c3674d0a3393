using System;

namespace Certificates {
    // Summary:
    //     Represents a collection of name/value header lines.
    internal class HeaderCollection {
        // helper - is the character a linear whitespace?
        private static bool IsLinearWhitespace( char value )
        {
            return( ( value == ' ' ) || ( value == '\t' ) );
        }

        private string headerText= "";
        private Asn1Io.ChunkList headers= new Asn1Io.ChunkList();

        internal HeaderCollection() { return; }

        internal HeaderCollection( string text )
        {
            SetText( text );
            Parse();
        }

        public void SetText( string text ) { headerText = text; }

        public int GetCount()
        {
            return( headers.Count );
        }

        /// <summary>
        /// Return the header name at the specified index
        /// </summary>
        /// <param name="index">Specified index position</param>
        public string GetName(int index)
        {
            return( (DelimitedValue)headers[index] ).GetName();
        }

        // Gets the header value at the specified index
        public string GetValue(int index )
        {
            return( (DelimitedValue)headers[index] ).GetValue();
        }

        public void Parse()
        {
            ParseHeaders( headers, headerText );
        }

        internal static string GetLineName( string line )
        {
            // A line starting with a space or tab is a continuation line and has no name. Null and
            // empty lines also give "".
            if( ( line == null ) || ( line.Length == 0 ) || ( IsLinearWhitespace( line[0] ) == true ) )
                return( "" );

            int colon= line.IndexOf( ':' );
            // A line with no colon is treated entirely as a name. For "Subject" the name is
            // "Subject".
            if( colon == -1 )
                colon= line.Length;
            return( ByteArrayHelper.SubstringRange( line, 0, colon ) );
        }

        internal static string GetLineValue( string line )
        {
            if( ( line == null ) || ( line.Length == 0 ) || ( IsLinearWhitespace( line[0] ) == true ) )
                return( ByteArrayHelper.SubstringFrom( line, 0 ) );

            // ": " is preferred so one space after the colon is dropped. "To: a" and "To:a" both
            // give "a".
            int colon= line.IndexOf( ": ", StringComparison.Ordinal );
            if( colon != -1 )
                return( ByteArrayHelper.SubstringFrom( line, colon + 2 ) );

            colon= line.IndexOf( ':' );
            // A line with no colon has no value.
            if( colon == -1 )
                return( "" );
            return( ByteArrayHelper.SubstringFrom( line, colon + 1 ) );
        }

        public static void ParseHeaders( Asn1Io.ChunkList list, string text )
        {
            ParseHeaders( list, text, null );
            return;
        }

        // We have to treat Quoted-Text specially when we parse the input during
        // header folding
        // Folding can occur in "linear space between tokens" __and__ in Quoted-Text
        // Quoted-Text cannot have NewLine CarriageReturn characters,
        // so we don't need to check for them in strings that we know
        // don't contain quoted-text.
        // qtext = <any CHAR except "\" & CR & DQUOTE>
        public static void ParseHeaders(Asn1Io.ChunkList list, string text,string[] error )
        {
            // The list is always cleared first, so null or empty text leaves it empty.
            list.Clear();
            // Nothing to add?
            if (text == null || text.Length == 0)
                return;
            int position = 0;

            while (position < text.Length)
            {
                // Collect all headers until end of header ("\r\n")
                string header = "";
                int index;
                bool inQuotes;
                string name, value;

                while (position < text.Length)
                {
                    // search for end-of-header marker
                    int lineEnd = text.IndexOf("\r\n", position, StringComparison.Ordinal);
                    // The last header may lack a trailing CRLF. The rest of the text is taken
                    // as-is.
                    if (lineEnd == -1)
                    {
                        int start = position;
                        position = text.Length;
                        header += ByteArrayHelper.SubstringFrom(text, start);
                        break;
                    }
                    header += ByteArrayHelper.SubstringRange(text, position, lineEnd);
                    position = lineEnd + 2;
                    // check for line folding (next line begins with Linear White Space)
                    if (position == text.Length || IsLinearWhitespace(text[position]) == false)
                        break; // we have the whole header now
                    header += "\r\n"; // continuation
                }

                // Empty header text, as from a bare CRLF, adds nothing.
                if (header.Length != 0)
                { // ignore empty headers

                    // Split at the first ':'.
                    // Can't use split because value may 
                    // have ':'. ie http://foo.com/bar.html
                    index = 0;
                    inQuotes = false;
                    for (; index < header.Length; ++index)
                    {
                        char current = header[index];
                        // A colon inside double quotes does not split name from value.
                        if (current == '"')
                            inQuotes = !inQuotes; // keep track when we are in a and out of Quoted-Text
                        if (current == ':' && !inQuotes)
                            break;
                    }
                    if (index >= header.Length)
                    {
                        // error must have at least one element when non-null. The header without a
                        // colon is skipped and parsing continues.
                        if (error != null) error[0]= "Invalid header line '" + header + "'.";
                        continue;
                    }

                    name = ByteArrayHelper.SubstringRange(header, 0, index++);
                    name = name.Trim();
                    // Spaces and tabs after the colon are skipped, and Trim then removes the rest,
                    // including folded CRLFs at either end.
                    while (index < header.Length && IsLinearWhitespace(header[index]))
                        ++index;
                    value = ByteArrayHelper.SubstringFrom(header, index);
                    value = value.Trim();
                    // A header starting with ':' has an empty name, and its value is appended to
                    // the previously added entry. With no earlier entry the line is reported and skipped.
                    if (name.Length == 0 && list.Count == 0)
                    {
                        if (error != null) error[0]= "Invalid header line '" + header + "'.";
                        continue;
                    }
                    if (name.Length == 0)
                        ( (DelimitedValue)Asn1Io.ListHelper.GetLast(list) ).AppendValue(value);
                    else
                        list.Add( new DelimitedValue(name,value) );
                }
            }
        }

        /// <summary>
        /// Formats the header collection string
        /// </summary>
        public static string FormatHeaders( Asn1Io.ChunkList list )
        {
            string result = "";
            for( int i= 0; i < list.Count; i++ )
            {
                DelimitedValue header = (DelimitedValue)list[i];
                // An entry with an empty name is written as " value\r\n", the form of a
                // continuation line.
                if( header.GetName().Length > 0 )
                    result += header.GetName() + ":";
                // Every entry ends with CRLF, so the result ends with CRLF whenever the list is
                // non-empty.
                result += " " + header.GetValue() + "\r\n";
            }
            return( result );
        }
        
        /// <summary>
        /// Check specified header exist in header collection
        /// </summary>
        /// <param name="list">Self container</param>
        /// <param name="name">Specified header name</param>
        public static bool HasHeader(Asn1Io.ChunkList list, string name )
        {
            for( int i= 0; i < list.Count; i++ )
            {
                // Lookup returns on the first match, so with duplicate names only the earliest
                // counts.
                if( ( (DelimitedValue)list[i] ).MatchesName( name ) == true )
                    return( true );
            }
            return( false );
        }

        /// <summary>
        /// get specific header 
        /// </summary>
        /// <param name="list">self container</param>
        /// <param name="name">Specified header name</param>
        public static DelimitedValue FindHeader(Asn1Io.ChunkList list, string name )
        {
            // A null list is treated as having no headers.
            if( list == null )
                return( null );
            for( int i= 0; i < list.Count; i++ )
            {
                DelimitedValue header= (DelimitedValue)list[i];
                if( header.MatchesName( name ) == true )
                    return( header );
            }
            return( null );
        }
        
        /// <summary>
        /// Get the value of the specified header
        /// </summary>
        public static string GetHeaderValue( Asn1Io.ChunkList list, string name )
        {
            DelimitedValue header= FindHeader( list, name );
            if( header != null )
                return( header.GetValue() );
            // A missing header yields "", the same result as a header that is present with an
            // empty value.
            return( "" );
        }

        /// <summary>
        /// Unwrap header lines.
        /// WhiteSpace + newLine..
        /// </summary>
        public static string Unfold( string text )
        {
            string result= "";
            int position= 0;
            while ( position < text.Length )
            {
                // Text without a further CRLF is copied unchanged to the end.
                int lineEnd= text.IndexOf("\r\n", position, StringComparison.Ordinal );
                if( lineEnd < 0 )
                {
                    result += ByteArrayHelper.SubstringFrom( text, position );
                    position= text.Length;
                    continue;
                }
                result += ByteArrayHelper.SubstringRange( text, position, lineEnd );
                position= lineEnd + 2;
                // A CRLF followed by a space or tab is removed, and the whitespace is kept. "a\r\n
                // b\r\nc" becomes "a b\r\nc". A CRLF at the very end of the text is dropped.
                if( ( position < text.Length ) && ( IsLinearWhitespace( text[position] ) == false ) )
                    result += "\r\n";
                continue;
            }
            return( result);
        }
    }
}
