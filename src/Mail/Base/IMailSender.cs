/*
 * Declares the contract for sending one MailInfo message through a mail transport.
 */
using ZENMETRA.Notification.Mail.Common;
using System.Net.Mail;
using System.Timers;

namespace ZENMETRA.Notification.Mail.Base
{
    public interface IMailSender
    {
        void SendMail(MailInfo message);
    }
}
