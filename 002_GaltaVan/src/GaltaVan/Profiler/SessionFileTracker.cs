using System;
using System.Collections.Generic;
using System.IO;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Keeps track of the session files, sessions and active sessions of one host: each session
	/// file is known by one header per path, and a session file's session is loaded once until it
	/// is released. Lookups it can't answer go to the parent manager, when there is one.
	/// </summary>
	public class SessionFileTracker : ISessionFileTracker
	{
		private readonly object syncRoot = new object();
		private readonly ISessionFileManager parent;
		private readonly Dictionary<string, SessionFileHeader> sessionFiles = new Dictionary<string, SessionFileHeader>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<SessionFileHeader, ProfilerSession> loadedSessions = new Dictionary<SessionFileHeader, ProfilerSession>();
		private readonly List<ActiveSession> activeSessions = new List<ActiveSession>();
		private readonly List<string> temporarySessionFiles = new List<string>();

		public event EventHandler ActiveSessionsChanged;

		public SessionFileTracker(ISessionFileManager parent)
		{
			this.parent = parent;
		}

		public ActiveSession GetActiveSession(SessionId sessionId)
		{
			lock (this.syncRoot)
			{
				foreach (ActiveSession session in this.activeSessions)
				{
					if (session.Id == sessionId)
					{
						return session;
					}
				}
			}
			return this.parent != null ? this.parent.GetActiveSession(sessionId) : null;
		}

		public ActiveSession[] GetActiveSessions()
		{
			lock (this.syncRoot)
			{
				return this.activeSessions.ToArray();
			}
		}

		/// <summary>
		/// The session of the file, loaded (and the file read) the first time it is asked for.
		/// </summary>
		public ProfilerSession LoadSession(SessionFileHeader sessionFile)
		{
			ProfilerSession session = this.LookupSession(sessionFile);
			if (session == null)
			{
				sessionFile.EnsureLoaded();
				lock (this.syncRoot)
				{
					if (!this.loadedSessions.TryGetValue(sessionFile, out session))
					{
						session = new ProfilerSession(sessionFile);
						this.loadedSessions.Add(sessionFile, session);
					}
				}
			}
			return session;
		}

		/// <summary>
		/// The header of the file at the path; a file not seen before gets a header that reads the
		/// file when it is first loaded.
		/// </summary>
		public SessionFileHeader LookupSessionFile(string sessionFilePath)
		{
			string fullPath = Path.GetFullPath(sessionFilePath);
			lock (this.syncRoot)
			{
				SessionFileHeader sessionFile;
				if (!this.sessionFiles.TryGetValue(fullPath, out sessionFile))
				{
					sessionFile = new SessionFileHeader(this, fullPath);
					this.sessionFiles.Add(fullPath, sessionFile);
				}
				return sessionFile;
			}
		}

		/// <summary>
		/// The active session writing the file, or the session loaded from it; null when there is
		/// neither.
		/// </summary>
		public ProfilerSession LookupSession(SessionFileHeader sessionReference)
		{
			lock (this.syncRoot)
			{
				foreach (ActiveSession session in this.activeSessions)
				{
					if (session.SessionFile == sessionReference)
					{
						return session;
					}
				}
				ProfilerSession loadedSession;
				if (this.loadedSessions.TryGetValue(sessionReference, out loadedSession))
				{
					return loadedSession;
				}
			}
			return this.parent != null ? this.parent.LookupSession(sessionReference) : null;
		}

		/// <summary>
		/// The header already known for the file's path, or the file itself, which is then known.
		/// </summary>
		public SessionFileHeader RegisterSessionFile(SessionFileHeader file)
		{
			string fullPath = Path.GetFullPath(file.FilePath);
			lock (this.syncRoot)
			{
				SessionFileHeader known;
				if (this.sessionFiles.TryGetValue(fullPath, out known))
				{
					return known;
				}
				this.sessionFiles.Add(fullPath, file);
				return file;
			}
		}

		public void ReleaseSession(ProfilerSession releaseSession)
		{
			bool released;
			lock (this.syncRoot)
			{
				released = releaseSession.SessionFile != null && this.loadedSessions.Remove(releaseSession.SessionFile);
			}
			if (released)
			{
				releaseSession.Release();
			}
		}

		public void AddActiveSession(ActiveSession activeSession)
		{
			lock (this.syncRoot)
			{
				if (this.activeSessions.Contains(activeSession))
				{
					return;
				}
				this.activeSessions.Add(activeSession);
			}
			if (activeSession.SessionFile != null)
			{
				this.RegisterSessionFile(activeSession.SessionFile);
			}
			this.OnActiveSessionsChanged();
		}

		public void RemoveActiveSession(ActiveSession activeSession)
		{
			bool removed;
			lock (this.syncRoot)
			{
				removed = this.activeSessions.Remove(activeSession);
			}
			if (removed)
			{
				this.OnActiveSessionsChanged();
			}
		}

		/// <summary>
		/// The file is deleted when it is removed again; until then it is also recorded for the
		/// clean-up at the next start, in case the program ends first.
		/// </summary>
		public void AddTemporarySessionFile(string fileName)
		{
			lock (this.syncRoot)
			{
				if (this.temporarySessionFiles.Contains(fileName))
				{
					return;
				}
				this.temporarySessionFiles.Add(fileName);
			}
			App.TempTracker.TrackFileForDeletion(fileName);
		}

		public void RemoveTemporarySessionFile(string fileName)
		{
			bool removed;
			lock (this.syncRoot)
			{
				removed = this.temporarySessionFiles.Remove(fileName);
			}
			if (removed)
			{
				App.TempTracker.DeleteFileAndUntrack(fileName);
			}
		}

		private void OnActiveSessionsChanged()
		{
			EventHandler handler = this.ActiveSessionsChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
