/*
 * Shows a fatal-error dialog whose title combines the product name and version, and can mail the
 * error text before closing. Send starts a 100 ms UI timer and a worker thread running SendMail.
 * When mailing finishes or fails, the worker posts the invoker created in Load back to the UI
 * thread, which closes the form. Don't send, and closing the form by any route, stop the timer and
 * abort a running worker.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Web.Mail;
namespace LanlaNor.BasicD3DClasses
{
	/// <summary>
	/// Form on shut down that displays the error message, and allows a message to be sent.
	/// </summary>
	public class ErrorShutDownForm :  Form
	{
		private string errorMessage;
		private string prodName, prodVersion;
		protected System.Windows.Forms.Timer timer;
		private System.DateTime startTime;
		protected System.Threading.Thread thread;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnSend;
		private System.Windows.Forms.Button btnNotSend;
		/// <summary>
		/// Created in the Load handler; SendMail passes it to BeginInvoke, so Load must have run
		/// before a send starts.
		/// </summary>
		private MethodInvoker mi;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ErrorShutDownForm(string errorMessage, string prodName, string prodVersion) {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.errorMessage = errorMessage;
			this.prodName = prodName;
			this.prodVersion = prodVersion;
			// InitializeComponent has already set Text to "Fatal Error", so the title becomes e.g.
			// "Name 2.1  Fatal Error".
			this.Text = prodName + " " + prodVersion + "  " + this.Text;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose (disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.label1 = new System.Windows.Forms.Label();
			this.btnSend = new System.Windows.Forms.Button();
			this.btnNotSend = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(256, 48);
			this.label1.TabIndex = 0;
			this.label1.Text = "The programe has encountered an error and must shut down. You may have to save yo" +
				"ur objects, close and reopen this application.";
			// 
			// btnSend
			// 
			this.btnSend.Location = new System.Drawing.Point(160, 160);
			this.btnSend.Name = "btnSend";
			this.btnSend.TabIndex = 1;
			this.btnSend.Text = "Send";
			this.btnSend.Visible = false;
			this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
			// 
			// btnNotSend
			// 
			this.btnNotSend.Location = new System.Drawing.Point(40, 160);
			this.btnNotSend.Name = "btnNotSend";
			this.btnNotSend.TabIndex = 2;
			this.btnNotSend.Text = "Don\'t send";
			this.btnNotSend.Visible = false;
			this.btnNotSend.Click += new System.EventHandler(this.btnNotSend_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 128);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(256, 32);
			this.label2.TabIndex = 3;
			this.label2.Text = "Would you like to send over the error report so we can improve the product in the" +
				" future?";
			this.label2.Visible = false;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 72);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(256, 16);
			this.label3.TabIndex = 4;
			this.label3.Text = "Sorry for the inconvenience.";
			// 
			// ErrorShutDownForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.LightSteelBlue;
			this.ClientSize = new System.Drawing.Size(282, 208);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.btnNotSend);
			this.Controls.Add(this.btnSend);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ErrorShutDownForm";
			this.Text = "Fatal Error";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.ErrorShutDownForm_Load);
			this.Closed += new System.EventHandler(this.ErrorShutDownForm_Closed);
			this.ResumeLayout(false);

		}
		#endregion

		private void btnNotSend_Click(object sender, System.EventArgs e)
		{
			if (timer != null) timer.Stop();
			// The worker is aborted before Close so no mail is sent after the user declines.
			if (thread != null && thread.IsAlive) {
				thread.Abort();
				thread = null;
			}

			this.Close();
		}

		private void btnSend_Click(object sender, System.EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;

			// Set up the timer.
			if (timer == null) {
				timer = new System.Windows.Forms.Timer();
				timer.Interval = 100;
				timer.Tick += new System.EventHandler(timer_Tick);
				timer.Enabled = true;
				timer.Start();

				startTime = DateTime.Now;
				thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.SendMail));
				thread.Start();
			}
		}

		private void timer_Tick(object sender, System.EventArgs e) {
			TimeSpan timeSpan = DateTime.Now - startTime;
			// Splits elapsed time, e.g. 3725 s gives sec 5, minRaw 62, hour 1, min 2.
			int sec = (int)timeSpan.TotalSeconds % 60;
			int minRaw = (int)timeSpan.TotalSeconds / 60;
			int hour = minRaw / 60;
			int min = minRaw % 60;
		}

		private void ErrorShutDownForm_Load(object sender, System.EventArgs e)
		{
			mi = new MethodInvoker(EndPrograme);
		}

		private void EndPrograme() {
			this.Close();
		}

		private void ErrorShutDownForm_Closed(object sender, System.EventArgs e)
		{
			// Also runs when the window is closed mid-send, so the worker cannot outlive the form.
			if (timer != null) timer.Stop();
			if (thread != null && thread.IsAlive) {
				thread.Abort();
				thread = null;
			}
		}

		private void SendMail() {
			// The empty catch means a failed send still reaches BeginInvoke and closes the form.
			try {
				// Create the error message e-mail.
				System.Web.Mail.MailMessage mailMessage = new System.Web.Mail.MailMessage();
				mailMessage.To = "errorreport@errorreports.example";
				mailMessage.Subject = prodName + " " + prodVersion + "  " + "Error Report";
				mailMessage.Priority = MailPriority.Low;
				mailMessage.BodyFormat = MailFormat.Text;
				mailMessage.Body = errorMessage;

				// Sends the mail.
				System.Web.Mail.SmtpMail.Send(mailMessage);
			} catch {
			}
			// Close is posted to the UI thread because this method runs on the worker thread.
			this.BeginInvoke(mi);
		}
	}
}
