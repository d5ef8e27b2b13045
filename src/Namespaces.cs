/*
 * Holds the XML namespace shared by the mail data contracts.
 */
namespace ZENMETRA.Notification
{
    public class Namespaces
    {
        public const string Mail = "http://www.vendor.example/ZENMETRA/Mail/";
    }
}
