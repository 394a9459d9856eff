/*
 * Sends one email over SMTP, built from ten positional command-line arguments: host, port, sender,
 * user name, password, SSL flag, attachment path, subject, body and a recipient list. The exit
 * code reports the outcome: 0 on success, 1 when there are too few arguments, and 2 to 7 for
 * failure classes chosen by the catch clauses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Mail;



namespace SmptClient
{
    public class SimpleSmptClient
    {

        public static int Main(String[] args)
        {
            int ret = 0;
            if (args.Length < 10)
            {
                Console.WriteLine("Not enough argumets.\n");
                return 1;
            }

            try
            {
                using SmtpClient client = new SmtpClient(args[0], Convert.ToInt32(args[1]));
                using MailMessage message= new MailMessage();
                message.From = new MailAddress(args[2]);
                // The first and last characters of the recipient argument are dropped before it is
                // split on single spaces, so "<a@x b@y>" becomes "a@x" and "b@y". An empty
                // argument makes Remove throw ArgumentOutOfRangeException, which is caught as an
                // ArgumentException and returns 6.
                string toRaw = args[9].Remove(args[9].Length - 1, 1).Remove(0, 1);
                foreach (string s in toRaw.Split(' '))
                {
                    try
                    {
                        // A malformed address is logged and skipped here, so the send still goes
                        // ahead with the addresses that parsed.
                        message.To.Add(new MailAddress(s));
                    }
                    catch (Exception ex1)
                    {
                        Console.WriteLine("Address exception! " + ex1.ToString());
                    }
                }
                // The body is unwrapped the same way, so its first and last characters are
                // dropped.
                message.Body = args[8].Remove(args[8].Length - 1, 1).Remove(0, 1);
                message.BodyEncoding = System.Text.Encoding.UTF8;
                message.Subject = args[7];
                message.SubjectEncoding = System.Text.Encoding.UTF8;
                // An empty path means no attachments, a directory attaches its top-level files,
                // and anything else is attached as a single file.
                if (!String.IsNullOrEmpty(args[6]))
                {
                    if (System.IO.Directory.Exists(args[6]))
                    {
                        System.IO.DirectoryInfo dinfo = new System.IO.DirectoryInfo(args[6]);
                        foreach( System.IO.FileInfo fInfo in dinfo.GetFiles() )
                        {
                            message.Attachments.Add(new Attachment(fInfo.FullName));
                        }
                    }
                    else
                    {
                        message.Attachments.Add(new Attachment(args[6]));
                    }
                }


                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(args[3], args[4]);
                // Convert.ToBoolean takes "true" or "false" in any case, and other text throws
                // FormatException, which returns 5.
                client.EnableSsl = Convert.ToBoolean(args[5]);
                client.Send(message);
            }
            catch (ArgumentNullException ex1)
            {
                // This clause must come before ArgumentException, because ArgumentNullException
                // derives from it.
                Console.WriteLine("ArgumentNullException: address/mesage is null.\n" + ex1.ToString());
                ret = 7;
            }
            catch (ArgumentException ex2)
            {
                Console.WriteLine("ArgumentException: address is empty.\n" + ex2.ToString());
                ret = 6;
            }
            catch (SmtpException ex3)
            {
                if (ex3.StatusCode == SmtpStatusCode.GeneralFailure)
                {
                    Console.WriteLine("SMTP server is not available.");
                    ret = 2;
                }
                else
                if (ex3.StatusCode == SmtpStatusCode.MailboxUnavailable)
                {
                    Console.WriteLine("Login/Password is wrong.");
                    ret = 3;
                }
                else
                {
                    Console.WriteLine("SmtpException: smtp settings/connection is bad.\n" + ex3.ToString());
                    ret = 4;
                }
            }
            catch (Exception ex4)
            {
                Console.WriteLine("Exception: default.\n" + ex4.ToString());
                ret = 5;
            }

            return ret;
        }
    }
}
