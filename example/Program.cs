// Sends one mail with a file attachment through NMail.DefaultMailClient (STARTTLS):
// dotnet run --project example -- <server> <port> <user> <password> <from> <to> <attachment file>
using System;
using ZENMETRA.Notification.Mail.Clients;
using ZENMETRA.Notification.Mail.Common;

if (args.Length != 7)
{
    Console.Error.WriteLine("usage: Example <server> <port> <user> <password> <from> <to> <attachment file>");
    return 2;
}

NMail.DefaultMailClient.Configure(new MailSettings { Server = args[0], Port = int.Parse(args[1]), SSL = true, UserName = args[2], Password = args[3] });

var mail = new MailInfo { From = args[4], Subject = "ZENMETRA.Notification example", Body = "Hello from the example." };
mail.ToRecipients.Add(args[5]);
mail.Attachments.Add(new AttachmentInfo(args[6]));
NMail.DefaultMailClient.CreateNew().SendMail(mail);

Console.WriteLine($"Sent '{mail.Subject}' to {args[5]} with {mail.Attachments[0].Name}.");
return 0;
