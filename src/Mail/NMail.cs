/*
 * Declares the NMail class, which has no members or behaviour.
 */
namespace ZENMETRA.Notification.Mail
{
    public class NMail
    {
    }
}
