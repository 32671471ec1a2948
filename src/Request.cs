using System;
using System.Collections.Specialized;

namespace VALREREL.NORTETIX
{
    /// <summary>
    /// Request wraps the request string into a class with properties
    /// for the filename and the request parameters.  The name-value
    /// collection is used to allow for easy parameter lookup
    /// </summary>
    public class Request
    {
        private string fileName;
        private NameValueCollection param;
        private bool keepAlive;
        private string mimeType;
        private string httpVersion;
        private string linkString;

        /// <summary>
        /// New requests default to text/html and HTTP/1.1 until the file name or version is set.
        /// </summary>
        public Request()
        {
            fileName = string.Empty;
            linkString = string.Empty;
            param = new NameValueCollection();
            keepAlive = false;
            mimeType = "text/html";
            httpVersion = "HTTP/1.1";
        }

        public string HttpVersion 
        {
                get { return httpVersion; }
                set { httpVersion = value; }
        }

        public string MimeType
        {
                get { return mimeType; }
        }
        /// <summary>
        /// file name of the request 
        /// </summary>
        public string FileName
        {
            // The name is kept as sent, but is always read back in upper case.
            get { return fileName.ToUpper(); }
            set
            {
                fileName = value;
                // Only names longer than three characters pick a type from their last three
                // characters, so "page.html" ends in "TML" and gets the default text/html; shorter
                // names keep the current type.
                if (fileName.Length > 3)
                    switch (fileName.Substring(fileName.Length - 3).ToUpper())
                    {
                        case "HTM": mimeType = "text/html"; break;
                        case "GIF": mimeType = "image/gif"; break;
                        case "CSS": mimeType = "text/css"; break;
                        case "HTC": mimeType = "text/x-component"; break;
                        case "XML": mimeType = "text/xml"; break;
                        case "JPG": mimeType = "image/jpeg"; break;
                        default: mimeType = "text/html"; break;
                    }
            }
        }

        /// <summary>
        /// whether to send the Connection: Keep-Alive header in reply (HTTP/1.1 only)
        /// </summary>
        public bool KeepAlive
        {
            get { return keepAlive; }
            set { keepAlive = value; }
        }

        /// <summary>
        /// add a request parameter
        /// </summary>
        public void add(string name, string value)
        {
            param.Add(name, value);
        }

        /// <summary>
        /// access to the request parameters, by name or index
        /// </summary>
        public string this[string name]
        {
            get
            {
                try
                {
                    // the Parameter[name] method returns null if name is not found, we'll
                    // bypass that behaviour and return string.Empty instead
                    string s = param[name];
                    if (s == null)
                        return string.Empty;
                    else
                        return s;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }
        /// <summary>
        /// access to the request parameters, by name or index
        /// </summary>

        public string this[int index]
        {
            get
            {
                // Unlike the name indexer, an out-of-range index is not turned into string.Empty
                // but reaches the caller.
                try { return param[index]; }
                catch (ArgumentOutOfRangeException aore) { throw aore; }
            }
        }
        /// <summary>
        /// Defined through == so both operators always agree.
        /// </summary>
        public static bool operator !=(Request req1, Request req2)
        {
            return !(req1 == req2);
        }


        /// <summary>
        /// Only the parameters take part: two requests match when they have the same number of
        /// parameters and every one but "page" has the same value, so pages of one paged document
        /// compare equal. A null request equals only null.
        /// </summary>
        public static bool operator ==(Request req1, Request req2)
        {
            if ((object)req1 == null || (object)req2 == null)
                return (object)req1 == (object)req2;
            bool equal = true;
            if (req1.param.Count == req2.param.Count)
            {
                string key = string.Empty;
                for( int i = 0; i < req1.param.Count; i++ )
                {
                    key = req1.param.GetKey(i);
                    if (key != "page")
                    {
                        // A name given more than once holds one comma-joined value, and both sides
                        // are read that way.
                        if( req1[i] != req2[key] )
                        {
                            equal = false;
                            break;
                        }
                    }
                }
            } else
            {
                // Different parameter counts are unequal without comparing any values.
                equal = false;
            }
            return equal;
        }

        public string LinkString
        {
            get { return linkString; }
            set { linkString = value; }
        }

    }
}
