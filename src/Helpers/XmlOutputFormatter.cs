/*
 * Output formatter for application/xml in UTF-8: it writes strings and XElement values as text and
 * serialises any other object with XmlSerializer.
 */
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace cyvitix.services.host.Helpers
{
    public class XmlOutputFormatter : TextOutputFormatter
    {
        public XmlOutputFormatter()
        {
            SupportedMediaTypes.Add("application/xml");
            SupportedEncodings.Add(Encoding.UTF8);
        }

        public override Task WriteResponseBodyAsync(OutputFormatterWriteContext context, Encoding selectedEncoding)
        {
            // Null writes an empty body, and strings and XElement go out through ToString, so XML
            // that is already built is not serialised again.
            if (context.Object is null or string or XElement)
            {
                return context.HttpContext.Response.WriteAsync(context.Object?.ToString() ?? string.Empty, selectedEncoding);
            }

            var sw = new StringWriter();
            new XmlSerializer(context.Object.GetType()).Serialize(sw, context.Object);
            return context.HttpContext.Response.WriteAsync(sw.ToString(), selectedEncoding);
        }
    }
}
