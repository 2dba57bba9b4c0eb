/*
 * Web API output formatter that writes string results verbatim as text/html. It never reads
 * request bodies and declines every non-string type, leaving those to other formatters.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;

namespace BxServiceBroker
{
    public class HTMLFormatter : BufferedMediaTypeFormatter
    {
        public HTMLFormatter()
        {
            // Add the supported media type text/html
            SupportedMediaTypes.Add(new System.Net.Http.Headers.MediaTypeHeaderValue("text/html"));
        }
        public override bool CanWriteType(System.Type type)
        {
            if (type == typeof(string))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public override bool CanReadType(System.Type type)
        {
            return false;
        }
        public override void WriteToStream(Type type, object value, Stream stream, HttpContent content)
        {
            // Disposing the writer flushes the text, encoded with the StreamWriter default of
            // UTF-8, and closes the underlying stream as well.
            using (var writer = new StreamWriter(stream))
            {
                writer.Write((string)value);
            }
            stream.Close();

        }

    }

}
