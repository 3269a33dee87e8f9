using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace WelleRo.WindowsUtils
{
    /// <summary>
    /// A multipart/form-data POST: text fields and, optionally, files.
    /// </summary>
    public class MultipartForm
    {
        private readonly Uri _address;
        private readonly WebHeaderCollection _headers;
        /// <summary>
        /// New per instance. The boundary is not checked against field values or file contents.
        /// </summary>
        private readonly string _boundary = "----------" + Guid.NewGuid().ToString("N");
        private byte[] _body;

        public MultipartForm(Uri address, WebHeaderCollection headers)
        {
            _address = address ?? throw new ArgumentNullException(nameof(address));
            _headers = headers;
        }

        public void EncodeForm(IDictionary<string, string> fields)
        {
            EncodeForm(fields, null);
        }

        /// <summary>
        /// Files maps each field name to the paths whose contents are sent under it.
        /// </summary>
        public void EncodeForm(IDictionary<string, string> fields, IDictionary<string, IEnumerable<string>> files)
        {
            using (var body = new MemoryStream())
            {
                // Fields must not be null; files may be.
                foreach (var field in fields)
                {
                    Write(body, $"--{_boundary}\r\nContent-Disposition: form-data; name=\"{field.Key}\"\r\n\r\n{field.Value}\r\n");
                }

                foreach (var fileField in files ?? new Dictionary<string, IEnumerable<string>>())
                {
                    foreach (var path in fileField.Value)
                    {
                        // Only the file name is sent, and every file goes as
                        // application/octet-stream.
                        Write(body, $"--{_boundary}\r\nContent-Disposition: form-data; name=\"{fileField.Key}\"; filename=\"{Path.GetFileName(path)}\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                        // Log files may still be open for writing by their logger.
                        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // The whole form is buffered in memory, which gives Send its
                            // ContentLength.
                            file.CopyTo(body);
                        }
                        Write(body, "\r\n");
                    }
                }

                Write(body, $"--{_boundary}--\r\n");
                // Encoding again replaces the previous body.
                _body = body.ToArray();
            }
        }

        /// <summary>
        /// Throws a WebException when the server cannot be reached or answers with an error status.
        /// </summary>
        public void Send()
        {
            // Send may be repeated; it posts the same body each time.
            if (_body == null)
            {
                throw new InvalidOperationException("EncodeForm must be called before Send");
            }

            var request = (HttpWebRequest)WebRequest.Create(_address);
            request.Method = "POST";
            if (_headers != null)
            {
                // Restricted headers such as Content-Type or Content-Length here make
                // HttpWebRequest throw ArgumentException.
                request.Headers.Add(_headers);
            }
            request.ContentType = "multipart/form-data; boundary=" + _boundary;
            request.ContentLength = _body.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(_body, 0, _body.Length);
            }
            // Waits for the answer and disposes it unread.
            using (request.GetResponse())
            {
            }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
