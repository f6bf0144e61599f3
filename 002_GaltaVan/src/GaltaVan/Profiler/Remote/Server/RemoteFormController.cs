using System;
using System.Windows.Forms;

namespace GaltaVan.Profiler.Remote.Server
{
	/// <summary>
	/// Keeps the remote window's status line up to date with the host's session: its name and
	/// state while there is one, else that the agent waits for a client. Disposing it detaches
	/// it from the session.
	/// </summary>
	internal sealed class RemoteFormController : IDisposable
	{
		private readonly EltenorCore.RemoteMainForm form;
		private readonly SessionManager sessionManager;
		private ActiveSession observedSession;
		private bool disposed;

		internal RemoteFormController(EltenorCore.RemoteMainForm form, ISessionFileTracker sessionFileTracker, SessionManager sessionManager)
		{
			if (form == null)
			{
				throw new ArgumentNullException("form");
			}
			if (sessionManager == null)
			{
				throw new ArgumentNullException("sessionManager");
			}
			this.form = form;
			this.sessionManager = sessionManager;
			this.ObserveSession(sessionManager.ActiveSession);
			this.UpdateStatus();
		}

		public void Dispose()
		{
			if (this.disposed)
			{
				return;
			}
			this.disposed = true;
			this.ObserveSession(null);
		}

		private void ObserveSession(ActiveSession session)
		{
			if (this.observedSession != null)
			{
				this.observedSession.StateChanged -= new SessionStateEventHandler(this.OnSessionStateChanged);
			}
			this.observedSession = session;
			if (session != null)
			{
				session.StateChanged += new SessionStateEventHandler(this.OnSessionStateChanged);
			}
		}

		private void OnSessionStateChanged(object sender, SessionStateEventArgs e)
		{
			// State changes come from the session's threads; the form is updated on its own.
			if (this.form.IsHandleCreated && this.form.InvokeRequired)
			{
				this.form.BeginInvoke(new MethodInvoker(this.UpdateStatus));
			}
			else
			{
				this.UpdateStatus();
			}
		}

		private void UpdateStatus()
		{
			if (this.disposed || this.form.IsDisposed)
			{
				return;
			}
			ActiveSession session = this.sessionManager.ActiveSession;
			this.form.StatusText = session != null
				? session.DisplayName + ": " + session.State
				: "Waiting for a remote profiler client.";
		}
	}
}
