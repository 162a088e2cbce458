using System.Text;
using System.Xml.Linq;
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

        protected override bool CanWriteType(Type? type) => type == typeof(string) || type == typeof(XElement);

        public override Task WriteResponseBodyAsync(OutputFormatterWriteContext context, Encoding selectedEncoding) =>
            context.HttpContext.Response.WriteAsync(context.Object?.ToString() ?? string.Empty, selectedEncoding);
    }
}
