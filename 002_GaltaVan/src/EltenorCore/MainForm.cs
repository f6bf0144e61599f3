using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace EltenorCore
{
	/// <summary>
	/// The window of the session host while it runs a session: the snapshots collected so far,
	/// buttons to collect a snapshot (full or Gen0 GC) and to stop the session, the progress of
	/// the operation under way, and the registration message when the host is not registered.
	/// The buttons only raise their events; the host does the work. The properties may be set
	/// from any thread: from another thread the change is posted to the form's own.
	/// </summary>
	internal class MainForm : Form
	{
		private readonly ListBox snapshotList;
		private readonly Button collectButton;
		private readonly Button collectGen0Button;
		private readonly Button stopButton;
		private readonly Label progressWorkLabel;
		private readonly Label progressStepLabel;
		private readonly ProgressBar progressBar;
		private readonly Label registrationLabel;

		public event EventHandler CollectRequested;

		public event EventHandler CollectGen0Requested;

		/// <summary>
		/// Raised by the stop button.
		/// </summary>
		public event CancelEventHandler StopRequested;

		public MainForm()
		{
			this.Text = "Memory profiler";
			this.ClientSize = new Size(460, 300);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;

			Label snapshotsLabel = new Label();
			snapshotsLabel.Text = "Snapshots:";
			snapshotsLabel.Location = new Point(12, 12);
			snapshotsLabel.AutoSize = true;

			this.snapshotList = new ListBox();
			this.snapshotList.Location = new Point(12, 32);
			this.snapshotList.Size = new Size(260, 150);

			this.collectButton = new Button();
			this.collectButton.Text = "Collect snapshot";
			this.collectButton.Location = new Point(284, 32);
			this.collectButton.Size = new Size(164, 26);
			this.collectButton.Click += delegate { this.Raise(this.CollectRequested); };

			this.collectGen0Button = new Button();
			this.collectGen0Button.Text = "Collect Gen0 snapshot";
			this.collectGen0Button.Location = new Point(284, 64);
			this.collectGen0Button.Size = new Size(164, 26);
			this.collectGen0Button.Click += delegate { this.Raise(this.CollectGen0Requested); };

			this.stopButton = new Button();
			this.stopButton.Text = "Stop";
			this.stopButton.Location = new Point(284, 96);
			this.stopButton.Size = new Size(164, 26);
			this.stopButton.Click += delegate
			{
				CancelEventHandler handler = this.StopRequested;
				if (handler != null)
				{
					handler(this, new CancelEventArgs());
				}
			};

			this.progressWorkLabel = new Label();
			this.progressWorkLabel.Location = new Point(12, 192);
			this.progressWorkLabel.Size = new Size(436, 20);
			this.progressWorkLabel.Visible = false;

			this.progressStepLabel = new Label();
			this.progressStepLabel.Location = new Point(12, 214);
			this.progressStepLabel.Size = new Size(436, 20);
			this.progressStepLabel.Visible = false;

			this.progressBar = new ProgressBar();
			this.progressBar.Style = ProgressBarStyle.Marquee;
			this.progressBar.Location = new Point(12, 238);
			this.progressBar.Size = new Size(436, 16);
			this.progressBar.Visible = false;

			this.registrationLabel = new Label();
			this.registrationLabel.Text = "This copy is not registered.";
			this.registrationLabel.Location = new Point(12, 266);
			this.registrationLabel.AutoSize = true;
			this.registrationLabel.Visible = false;

			this.Controls.Add(snapshotsLabel);
			this.Controls.Add(this.snapshotList);
			this.Controls.Add(this.collectButton);
			this.Controls.Add(this.collectGen0Button);
			this.Controls.Add(this.stopButton);
			this.Controls.Add(this.progressWorkLabel);
			this.Controls.Add(this.progressStepLabel);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.registrationLabel);
		}

		/// <summary>
		/// The collect buttons, disabled while an operation is under way. Stop stays enabled: a
		/// stop requested while the session starts cancels the start.
		/// </summary>
		public bool ControlsEnabled
		{
			get { return this.collectButton.Enabled; }
			set
			{
				this.OnOwnThread(delegate
				{
					this.collectButton.Enabled = value;
					this.collectGen0Button.Enabled = value;
				});
			}
		}

		public string ProgressWorkText
		{
			get { return this.progressWorkLabel.Text; }
			set { this.OnOwnThread(delegate { this.progressWorkLabel.Text = value; }); }
		}

		public string ProgressStepText
		{
			get { return this.progressStepLabel.Text; }
			set { this.OnOwnThread(delegate { this.progressStepLabel.Text = value; }); }
		}

		public bool ProgressVisible
		{
			get { return this.progressBar.Visible; }
			set
			{
				this.OnOwnThread(delegate
				{
					this.progressWorkLabel.Visible = value;
					this.progressStepLabel.Visible = value;
					this.progressBar.Visible = value;
				});
			}
		}

		public bool ShowRegistrationMessage
		{
			get { return this.registrationLabel.Visible; }
			set { this.OnOwnThread(delegate { this.registrationLabel.Visible = value; }); }
		}

		/// <summary>
		/// The names of the session's snapshots, in the order given.
		/// </summary>
		public void SetSnapshotNames(string[] names)
		{
			this.OnOwnThread(delegate
			{
				this.snapshotList.BeginUpdate();
				this.snapshotList.Items.Clear();
				this.snapshotList.Items.AddRange(names);
				this.snapshotList.EndUpdate();
			});
		}

		private void Raise(EventHandler handler)
		{
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		private void OnOwnThread(MethodInvoker change)
		{
			if (this.IsHandleCreated && this.InvokeRequired)
			{
				this.BeginInvoke(change);
			}
			else if (!this.IsDisposed)
			{
				change();
			}
		}
	}
}
