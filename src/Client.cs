using System;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace VALREREL.NORTETIX
{
    /// <summary>
    /// Client class handles the communications stream for socket and 
    /// reads in the HTTP Request Header
    /// </summary>
    public class Client : IDisposable
    {
        private Socket client;
        private MemoryStream httpRequest;
        private MainForm parentForm;
        private NetworkStream stream;
        // reuse memory for network stream reading HTTP header and memory stream shifting
        private byte[] recByte = new byte[1024];
        /// <summary>
        /// Holds the last four bytes read so far, to test for the blank line that ends a header.
        /// </summary>
        private byte[] dbcrlf = new byte[4];

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="client">Socket to listen on</param>
        /// <param name="parent">MainForm to call back when done reading</param>
        public Client(Socket client, MainForm parent)
        {
            httpRequest = new MemoryStream();
            this.client = client;
            stream = new NetworkStream(client);
            parentForm = parent;
        }

        /// <summary>
        /// destructor, kill off unfreed resources
        /// right now, just calls Dispose
        /// </summary>
        ~Client()
        {
            // Dispose suppresses finalization first, so this runs at most once.
            this.Dispose();
        }

        #region IDisposable Members

        /// <summary>
        /// free up unmanaged resources
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // Each field is closed and then nulled, so Dispose can be called again, even after
            // GetMessage has closed the socket.
            if (httpRequest != null)
            {
                httpRequest.Close();
                httpRequest = null;
            }
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }
        #endregion
        
        /// <summary>
        /// wait for an HTTP request from the connected client
        /// postcondition: message from client and parsed into a request object
        /// </summary>
        public void GetMessage()
        {
            int size;
            bool keepgoing = true;
            // Ends when the peer closes the connection or when the form's reply returns false.
            while(keepgoing)
            {
                // we'll read 1k at a time, the messages should be quite small, but
                // we have to be ready for over 1k
                size = stream.Read(recByte, 0, 1024);

                // if we read 0 bytes, the client has closed the connection
                if (size == 0)
                    break;

                // save the data read into the memory stream, so if the header block is
                // bigger than 1k, we can add to what's been read for the header
                // we have read the entire header block when we have read a 
                // blank line with just a cr-lf, so look at their separator in binary
                // to determine if we have all the data for the header yet and the
                // server should begin writing it's reply
                httpRequest.Seek(0, SeekOrigin.End);
                httpRequest.Write(recByte, 0, size);

                // At least five bytes must be buffered before the last four are checked.
                if (httpRequest.Length > 4)
                {
                    // final cr-lf pair define the end of the HTTP header block
                    httpRequest.Position = httpRequest.Length - 4;
                    httpRequest.Read(dbcrlf, 0, dbcrlf.Length);
                    if (Encoding.ASCII.GetString(dbcrlf, 0, dbcrlf.GetLength(0)).Equals("\r\n\r\n"))
                    {
                        // dump the stream in to a string so we can parse
                        // the HTTP request header into a Request object
                        string header = Encoding.ASCII.GetString(httpRequest.ToArray());
                        // The request may be null if the header could not be parsed; the return
                        // value decides whether this connection waits for another request.
                        keepgoing = parentForm.Response(parseheader(header), client);
                        // get ready for the next request on this stream
                        httpRequest.SetLength(0);
                    }
                }
            }
            // done reading, close reading and writing
            client.Shutdown(SocketShutdown.Both);
            // Nulled so a later Dispose does not close the socket again.
            client.Close();
            client = null;
        }

        /// <summary>
        /// creates a Request object from an HTTP request header
        /// precondition: http request string
        /// postcondition: request object created, if header non-null
        /// </summary>
        /// <param name="headers">HTTP request header</param>
        private Request parseheader(string headers)
        {
            // Returns null for a blank header or a request line with fewer than two parts.
            Request req = null;
            if (headers.Trim() != string.Empty)
            {
                req = new Request();
                StringReader reader = new StringReader(headers);
                // first line from the reader is the request itself
                // GET /default.html HTTP/1.0 or GET /image.jpg?id=23434&child=3242 HTTP/1.0
                // GET / HTTP/1.0
                string line = reader.ReadLine(), filename;
                string[] parameters;
                int equals, i;
                if (line != null)
                {
                    string[] requestLine = line.Split(' ');
                    if (requestLine.Length < 2)
                        return null;
                    // The second space-separated part is the request target, such as
                    // "/image.jpg?id=23434".
                    filename = requestLine[1];
                    if (filename == "/")
                    {
                        // The bare root is served as the cover page.
                        req.FileName = "cover.htm";
                    }
                    else
                    {
                        // Directories before the query are dropped: "/docs/a.gif?x=1/2" becomes "a.gif?x=1/2".
                        int query = filename.IndexOf('?');
                        filename = filename.Substring(filename.LastIndexOf('/', query < 0 ? filename.Length - 1 : query) + 1);
                        parameters = filename.Split('?');
                        req.FileName = parameters[0];
                        if (parameters.Length > 1)
                        {
                            // special case for links to paged documents
                            req.LinkString = System.Text.RegularExpressions.Regex.Replace(filename, "&page=\\d+", string.Empty,
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase) + "&page=";
                            parameters = parameters[1].Split('&');
                            for (i = 0; i < parameters.Length; i++)
                            {
                                filename = parameters[i];
                                // Only the first '=' splits a pair, so "a=b=c" gives name "a" and
                                // value "b=c"; a pair without '=' gets an empty value. Values are
                                // stored as sent, without URL decoding.
                                equals = filename.IndexOf('=');
                                if (equals < 0)
                                    req.add(filename, string.Empty);
                                else
                                    req.add(filename.Substring(0, equals), filename.Substring(equals + 1));
                            }
                        }
                    }
                    // parse the remainder of the header
                    while ((filename = reader.ReadLine()) != null)
                    {
                        if (filename.Trim() != string.Empty && filename.IndexOf("Keep-Alive") > -1)
                            req.KeepAlive = true;
                    }
                }
            }
            return req;
        }
    }
}
