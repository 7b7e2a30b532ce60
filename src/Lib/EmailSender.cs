/*
 * Collects message fields through properties and sends them in one SMTP call. A caller sets From,
 * To, CC, BCC, Subject, Body and IsHtml in any order, then calls sendMail. sendMail copies them
 * into a System.Web.Mail MailMessage and hands it to SmtpMail for the server given at
 * construction.
 */
using System.Web.Mail;

namespace Rentania.XMLengine.Lib
{
	/// <summary>
	/// This class is for sending email, based namespace System.Web.Mail
	/// </summary>
	internal class EmailSender
	{
		//The variables for the whole mail operation set up
		protected string from = string.Empty;
		protected string to = string.Empty;
		protected string cc = string.Empty;
		protected string bcc = string.Empty;
		protected string subject = string.Empty;
		protected string body = string.Empty;
		protected string smtpServer = string.Empty;
		/// <summary>
		/// Bodies are sent as HTML unless IsHtml is set to false.
		/// </summary>
		protected bool ishtml = true;

		/// <summary>
		/// just a constructor
		/// </summary>
		/// <param name="smtp">smtp server address</param>
		public EmailSender(string smtp)
		{
			// Stored per instance and applied only when sendMail runs.
			smtpServer = smtp;
		}
		/// <summary>
		/// the email sender
		/// </summary>
		public string From
		{
			get
			{
				return from;
			}
			set
			{
				from = value;
			}
		}
		/// <summary>
		/// the emails person
		/// </summary>
		public string To
		{
			get
			{
				return to;
			}
			set
			{
				to = value;
			}
		}
		/// <summary>
		/// the email cc
		/// </summary>
		public string CC
		{
			get
			{
				return cc;
			}
			set
			{
				cc = value;
			}
		}
		/// <summary>
		/// the email bcc
		/// </summary>
		public string BCC
		{
			get
			{
				return bcc;
			}
			set
			{
				bcc = value;
			}
		}
		/// <summary>
		/// the email subject
		/// </summary>
		public string Subject
		{
			get
			{
				return subject;
			}
			set
			{
				subject = value;
			}
		}
		/// <summary>
		/// the email body
		/// </summary>
		public string Body
		{
			get
			{
				return body;
			}
			set
			{
				body = value;
			}
		}
		/// <summary>
		/// is it html format
		/// </summary>
		public bool IsHtml
		{
			get
			{
				return ishtml;
			}
			set
			{
				ishtml = value;
			}
		}
		/// <summary>
		/// send mail out
		/// </summary>
		public void sendMail()
		{
			MailMessage mailmessage = new MailMessage();
			mailmessage.From = from;
			mailmessage.To = to;
			// Fields never set go out as empty strings.
			mailmessage.Cc = cc;
			mailmessage.Bcc = bcc;
			mailmessage.Subject = subject;
			mailmessage.Body = body;	
			
			if(ishtml)
			{
				mailmessage.BodyFormat = MailFormat.Html;
			}
			else
			{
				mailmessage.BodyFormat = MailFormat.Text;
			}

			// SmtpMail.SmtpServer is static and shared by the whole process, so it is set right
			// before each send to point at this instance's server.
			SmtpMail.SmtpServer = smtpServer;
			SmtpMail.Send(mailmessage);
		}
	}
}
