/*
 * Builds one text string from an SmtpMail by joining fixed fragments from hdrvvqk.zowyhdpz with
 * the mail's escaped addresses, recipient lists, attachment parts, body, subject and an encryption
 * flag. Serialize drives the whole pass and calls the helpers in a fixed order, each returning its
 * own string that is appended to a single StringBuilder. Every user-supplied value goes through
 * Escape, either directly or through Pair, before it enters the output. The class holds no state
 * except a read-only character table, so calls do not depend on one another.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class FastSerializer
    {
        /// <summary>
        /// Holds the eight characters that IsEscapeChar matches, which are also the characters
        /// Escape gives special output for.
        /// </summary>
        private static readonly char[] escapeChars = { '\"', '\\', '/', '\b', '\f', '\n', '\r', '\t' };

        /// <summary>
        /// Appends sections in a fixed order: Sender, ReplyTo, From, To, Cc, Bcc, parts, body,
        /// subject, then the encryption fragment. isEncrypted only decides which of two closing
        /// fragments is written.
        /// </summary>
        public static String Serialize( SmtpMail mail, bool isEncrypted )
        {
            StringBuilder os = new StringBuilder();

            os.Append( hdrvvqk.zowyhdpz( 21516 ) );

            os.Append( hdrvvqk.zowyhdpz( 21616 ) );

            // Sender is written only when its address is non-empty.
            if ( mail.Sender.Address.Length > 0 )
            {
                os.Append( String.Format( hdrvvqk.zowyhdpz( 21604 ),
                    SerializeAddress( mail.Sender ) ) );
                os.Append( hdrvvqk.zowyhdpz( 21587 ) );
            }

            if ( mail.ReplyTo.Address.Length > 0 )
            {
                if ( String.Compare( mail.From.Address, mail.ReplyTo.Address, true ) != 0 )
                {
                    os.Append( String.Format( hdrvvqk.zowyhdpz( 21598 ),
                        SerializeAddress( mail.ReplyTo ) ) );
                    os.Append( hdrvvqk.zowyhdpz( 21587 ) );
                }
            }

            os.Append( String.Format( hdrvvqk.zowyhdpz( 21580 ),
                SerializeAddress( mail.From ) ) );
            os.Append( hdrvvqk.zowyhdpz( 21587 ) );

            // Each recipient list is written only when it has at least one entry. An empty To, Cc
            // or Bcc leaves no trace in the output.
            if ( mail.To.Count > 0 )
            {
                os.Append( hdrvvqk.zowyhdpz( 21693 ) );
                os.Append( SerializeAddresses( mail.To ) );
                os.Append( hdrvvqk.zowyhdpz( 21676 ) );
                os.Append( hdrvvqk.zowyhdpz( 21587 ) );
            }

            if ( mail.Cc.Count > 0 )
            {
                os.Append( hdrvvqk.zowyhdpz( 21674 ) );
                os.Append( SerializeAddresses( mail.Cc ) );
                os.Append( hdrvvqk.zowyhdpz( 21676 ) );
                os.Append( hdrvvqk.zowyhdpz( 21587 ) );
            }

            if ( mail.Bcc.Count > 0 )
            {
                os.Append( hdrvvqk.zowyhdpz( 21657 ) );
                os.Append( SerializeAddresses( mail.Bcc ) );
                os.Append( hdrvvqk.zowyhdpz( 21676 ) );
                os.Append( hdrvvqk.zowyhdpz( 21587 ) );
            }

            if ( mail.MimeParts.Count > 0 )
            {
                os.Append( hdrvvqk.zowyhdpz( 21758 ) );
                os.Append( SerializeMimeParts( mail.MimeParts ) );
                os.Append( hdrvvqk.zowyhdpz( 21676 ) );
                os.Append( hdrvvqk.zowyhdpz( 21587 ) );
            }

            // SerializeBody may return an empty string, and in that case nothing is added between
            // the parts and the subject.
            os.Append( SerializeBody( mail ) );

            os.Append( Pair( hdrvvqk.zowyhdpz( 21722 ), mail.Subject ) );

            os.Append( hdrvvqk.zowyhdpz( 21810 ) );

            os.Append( isEncrypted ? hdrvvqk.zowyhdpz( 21883 ) : hdrvvqk.zowyhdpz( 21787 ) );

            os.Append( hdrvvqk.zowyhdpz( 21841 ) );
            return os.ToString();
        }

        /// <summary>
        /// Each part is wrapped in the same opening and closing fragments, with a separator only
        /// between parts. Three parts produce two separators and none after the last.
        /// </summary>
        static String SerializeMimeParts( MimePartCollection parts )
        {
            StringBuilder os = new StringBuilder();
            for ( int i = 0; i < parts.Count; i++ )
            {
                os.Append( hdrvvqk.zowyhdpz( 19449 ) );
                os.Append( SerializeMimePart( parts[i] as MimePart ) );
                os.Append( hdrvvqk.zowyhdpz( 19411 ) );
                if ( i < parts.Count - 1 )
                {
                    os.Append( hdrvvqk.zowyhdpz( 18937 ) );
                }
            }
            return os.ToString();
        }

        /// <summary>
        /// Writes fixed pairs in order, with the same separator after each one except the final
        /// inline flag. The ContentID pair appears only when ContentID is non-empty.
        /// </summary>
        static String SerializeMimePart( MimePart part )
        {
            StringBuilder os = new StringBuilder();

            os.Append( Pair( hdrvvqk.zowyhdpz( 17124 ), hdrvvqk.zowyhdpz( 16454 ) ) );
            os.Append( hdrvvqk.zowyhdpz( 18890 ) );

            // EncodedContent bytes are turned back into text as UTF-8 before escaping, so the
            // content is embedded as a string rather than raw bytes.
            os.Append( Pair( hdrvvqk.zowyhdpz( 16598 ), Encoding.UTF8.GetString( part.EncodedContent ) ) );
            os.Append( hdrvvqk.zowyhdpz( 18890 ) );

            os.Append( Pair( hdrvvqk.zowyhdpz( 16556 ), part.Name ) );
            os.Append( hdrvvqk.zowyhdpz( 18890 ) );

            if ( part.ContentID.Length > 0 )
            {
                os.Append( Pair( hdrvvqk.zowyhdpz( 16550 ), part.ContentID ) );
                os.Append( hdrvvqk.zowyhdpz( 18890 ) );
            }

            os.Append( Pair( hdrvvqk.zowyhdpz( 18072 ), zhdrvvps.zidevtcg( part.Name ) ) );
            os.Append( hdrvvqk.zowyhdpz( 18890 ) );

            // IsInline picks between two fragments for this last pair, using both the content ID
            // and the file name.
            os.Append( Pair( hdrvvqk.zowyhdpz( 18060 ),
                IsInline( part.ContentID, part.Name )
                 ? hdrvvqk.zowyhdpz( 30769 )
                 : hdrvvqk.zowyhdpz( 18244 ) ) );

            return os.ToString();
        }

        /// <summary>
        /// A part counts as inline only when it has a content ID and its name ends in one of four
        /// extensions, matched without regard to case.
        /// </summary>
        private static bool IsInline( string contentId, string name )
        {
            if ( contentId.Length == 0 )
            {
                return false;
            }
            int lastIndex = name.LastIndexOf( '.' );
            // With no dot in the name there is no extension to test, so the part is not inline.
            if ( lastIndex == -1 || name.Length == 0 )
            {
                return false;
            }

            // The suffix starts at the last dot and includes it. For "a.b.gif", lastIndex is 3 and
            // the suffix is ".gif".
            String suffixName = name.Substring( lastIndex );

            return string.Compare( suffixName, hdrvvqk.zowyhdpz( 30829 ), true ) == 0
                || string.Compare( suffixName, hdrvvqk.zowyhdpz( 30799 ), true ) == 0
                || string.Compare( suffixName, hdrvvqk.zowyhdpz( 30794 ), true ) == 0
                || string.Compare( suffixName, hdrvvqk.zowyhdpz( 30901 ), true ) == 0;
        }

        /// <summary>
        /// Only the value is escaped, so keys must already be valid where they appear. A null value
        /// becomes an empty string through Escape.
        /// </summary>
        static String Pair( String key, String value )
        {
            return String.Format( hdrvvqk.zowyhdpz( 29233 ), key, Escape( value ) );
        }

        /// <summary>
        /// Uses one of two format fragments. The two-argument form is used only when a display name
        /// is present, and the address is escaped in both.
        /// </summary>
        static String SerializeAddress( MailAddress address )
        {
            if ( address.Name.Length > 0 )
            {
                return String.Format( hdrvvqk.zowyhdpz( 29229 ), Escape( address.Address ),
                     Escape( address.Name ) );
            }
            else
            {
                return String.Format( hdrvvqk.zowyhdpz( 29287 ),
                     Escape( address.Address ) );
            }
        }

        /// <summary>
        /// Each address is wrapped in opening and closing fragments, with a separator only between
        /// entries, the same layout as SerializeMimeParts.
        /// </summary>
        static String SerializeAddresses( AddressCollection addresses )
        {
            StringBuilder os = new StringBuilder();
            for ( int i = 0; i < addresses.Count; i++ )
            {
                os.Append( hdrvvqk.zowyhdpz( 29219 ) );
                os.Append( SerializeAddress( addresses[i] ) );
                os.Append( hdrvvqk.zowyhdpz( 29217 ) );
                if ( i < addresses.Count - 1 )
                {
                    os.Append( hdrvvqk.zowyhdpz( 29231 ) );
                }
            }
            return os.ToString();
        }

        /// <summary>
        /// Returns an empty string only when both bodies are empty and attachments exist. The text
        /// body is used only when the HTML body is empty. In every other case the HTML body is
        /// used, so when both bodies exist the HTML wins, and with no bodies and no parts an empty
        /// HTML body is formatted in.
        /// </summary>
        static String SerializeBody( SmtpMail mail )
        {
            if (mail.TextBody.Length == 0 && mail.HtmlBody.Length == 0 && mail.MimeParts.Count > 0)
            {
                return "";
            }

            if (mail.TextBody.Length > 0 && mail.HtmlBody.Length == 0)
            {
                return String.Format(hdrvvqk.zowyhdpz( 29252 ), Escape(mail.TextBody));
            }
            else
            {
                return String.Format(hdrvvqk.zowyhdpz( 29603 ), Escape(mail.HtmlBody));
            }
        }

        /// <summary>
        /// Does a linear scan of escapeChars and returns true on the first match.
        /// </summary>
        static bool IsEscapeChar( char ch )
        {
            for ( int i = 0; i < escapeChars.Length; i++ )
            {
                if ( escapeChars[i] == ch )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the value one character at a time. Characters below 32 and the three characters
        /// quote, backslash and slash get replacement fragments, and all other characters are
        /// copied unchanged.
        /// </summary>
        static String Escape( String value )
        {
            if ( value == null || value.Length == 0 )
            {
                return "";
            }

            StringBuilder os = new StringBuilder();

            for ( int i = 0; i < value.Length; i++ )
            {
                char c = value[i];

                // Among control characters, only backspace, tab, newline, form feed and carriage
                // return are replaced. Others, such as U+0001, pass through unchanged in the
                // default branch.
                if (c < 32)
                {
                    switch (c)
                    {
                        case '\b':
                            os.Append(hdrvvqk.zowyhdpz( 30048 ));
                            break;
                        case '\t':
                            os.Append(hdrvvqk.zowyhdpz( 28329 ));
                            break;
                        case '\n':
                            os.Append(hdrvvqk.zowyhdpz( 28335 ));
                            break;
                        case '\f':
                            os.Append(hdrvvqk.zowyhdpz( 28322 ));
                            break;
                        case '\r':
                            os.Append(hdrvvqk.zowyhdpz( 28332 ));
                            break;
                        default:
                            os.Append(c);
                            break;
                    }
                }
                else
                {
                    // At or above 32, only quote, backslash and slash are replaced. For input a"b
                    // the output is 'a', the quote's replacement fragment, then 'b'.
                    switch (c)
                    {
                        case '\"':
                            os.Append(hdrvvqk.zowyhdpz( 29665 ));
                            break;
                        case '\\':
                            os.Append(hdrvvqk.zowyhdpz( 29678 ));
                            break;
                        case '/':
                            os.Append(hdrvvqk.zowyhdpz( 28707 ));
                            break;
                        default:
                            os.Append(c);
                            break;
                    }
                }
            }

            return os.ToString();
        }
    }
}
