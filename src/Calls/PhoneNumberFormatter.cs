/*
 * Normalises a contact number to E.164 with libphonenumber, using the region as the default for
 * numbers written without a country code. It returns null when the number cannot be parsed.
 */
using PhoneNumbers;

namespace CYVITIX.Services.Calls.Services.PhoneNumber
{
    public class FormattedPhoneNumber
    {
        public string? Number { get; set; }
    }

    public interface IPhoneNumberFormatter
    {
        FormattedPhoneNumber? FormatContactNumber(string? number, string region);
    }

    public class PhoneNumberFormatter : IPhoneNumberFormatter
    {
        private static readonly PhoneNumberUtil PhoneNumberUtil = PhoneNumberUtil.GetInstance();

        public FormattedPhoneNumber? FormatContactNumber(string? number, string region)
        {
            try
            {
                // For example, "020 7946 0000" with region "GB" becomes "+442079460000"; a number
                // written with a leading + keeps its own country code whatever the region.
                var parsed = PhoneNumberUtil.Parse(number, region);
                return new FormattedPhoneNumber { Number = PhoneNumberUtil.Format(parsed, PhoneNumberFormat.E164) };
            }
            catch (NumberParseException)
            {
                return null;
            }
        }
    }
}
