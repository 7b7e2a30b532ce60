/*
 * Sends an e-mail notification whose server, sender, recipients and HTML flag all come from app
 * settings. It sends only when EMail_Notification is "true" in any letter case. Every exception
 * inside is caught and written to Trace, so callers never see one.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using Rentania.XMLengine.Lib;

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// Summary description for Notify.
	/// </summary>
	internal class Notify
	{
		public Notify()
		{
		}
		public static void  SendEmail(string subject, string body)
		{
			try
			{
				// A missing EMail_Notification or HTMLMail setting makes ToLower throw, which
				// lands in the catch below, so no mail is sent.
				if( System.Configuration.ConfigurationSettings.AppSettings["EMail_Notification"].ToLower() == "true")
				{
					EmailSender mail = new EmailSender(System.Configuration.ConfigurationSettings.AppSettings["SMTPServer"]);
					mail.From = System.Configuration.ConfigurationSettings.AppSettings["EMail_From"];
					mail.To = System.Configuration.ConfigurationSettings.AppSettings["EMail_To"];
					mail.CC = System.Configuration.ConfigurationSettings.AppSettings["EMail_CC"];
					mail.BCC = System.Configuration.ConfigurationSettings.AppSettings["EMail_BCC"];
					mail.IsHtml = (System.Configuration.ConfigurationSettings.AppSettings["HTMLMail"].ToLower() == "true");
					mail.Subject = subject;
					mail.Body = body;
					mail.sendMail();
					Trace.WriteLine("Email notification sent to " + mail.To);
				}
				else
				{
					Trace.WriteLine("Email Notification is turned off. To turn it on, use config file.");
				}
			}
			catch ( Exception ex )
			{
				Trace.WriteLine("Email notification failed: " + ex.Message);
			}
		}
	}
}
