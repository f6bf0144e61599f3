using System;
using System.Drawing;
using System.Windows.Forms;

namespace EltenorCore
{
	/// <summary>
	/// The window of the session host in remote mode: it tells that the host serves a remote
	/// profiler client, shows the agent's status line, and the registration message when the
	/// host is not registered. Closing it ends remote mode.
	/// </summary>
	internal class RemoteMainForm : Form
	{
		private readonly Label statusLabel;
		private readonly Label registrationLabel;

		public RemoteMainForm()
		{
			this.Text = "Memory profiler - remote agent";
			this.ClientSize = new Size(420, 110);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;

			Label titleLabel = new Label();
			titleLabel.Text = "Serving a remote profiler client.";
			titleLabel.Location = new Point(12, 12);
			titleLabel.AutoSize = true;

			this.statusLabel = new Label();
			this.statusLabel.Location = new Point(12, 40);
			this.statusLabel.Size = new Size(396, 20);

			this.registrationLabel = new Label();
			this.registrationLabel.Text = "This copy is not registered.";
			this.registrationLabel.Location = new Point(12, 72);
			this.registrationLabel.AutoSize = true;
			this.registrationLabel.Visible = false;

			this.Controls.Add(titleLabel);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.registrationLabel);
		}

		public bool ShowRegistrationMessage
		{
			get { return this.registrationLabel.Visible; }
			set { this.registrationLabel.Visible = value; }
		}

		public string StatusText
		{
			get { return this.statusLabel.Text; }
			set { this.statusLabel.Text = value; }
		}
	}
}
