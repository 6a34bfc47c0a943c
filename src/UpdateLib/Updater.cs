/*
 * Runs a background update checker. In each round a worker thread fetches the update list from
 * BaseLocation with a WebClient and saves a copy under BaseDirectory's download folder. It then
 * asks the parsed list which entries need fetching and, if BeforeDownload agrees, downloads them,
 * reporting every step through events. StartUpdate starts the worker or cuts its current wait
 * short, and Dispose stops it. The shared StopChecker flag is checked between steps, so once it is
 * set later events are skipped.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using MiscLib.Encryption;
using MiscLib.FileLogs;

namespace UpdateLib
{
	public class Updater : IDisposable
	{
		public const string UpdaterApplicationFileName = "Updater.exe";
		public const string UpdaterFile = "updater.xml";
		/// <summary>
		/// Folder under BaseDirectory that receives the saved list copy and the downloaded files.
		/// </summary>
		public const string UpdaterDownloadDir = "Updater";

		private bool disposed = false;

		/// <summary>
		/// Root of the local files; set only by the constructor here, where it is trimmed.
		/// </summary>
		public string BaseDirectory { get; internal set; }

		string baseLocation;
		/// <summary>
		/// Base URI for the WebClient. The setter throws on null, trims, and appends a slash, so '
		/// updates ' becomes 'updates/'. Without the slash, a relative name such as updater.xml
		/// would resolve by replacing the last segment instead of going under it.
		/// </summary>
		public string BaseLocation {
			get { return this.baseLocation; }
			set {
				if(value == null)
					throw new ArgumentNullException("BaseLocation");
				lock(this._syncRoot) {
					baseLocation = value.Trim();
					if(!baseLocation.EndsWith("/"))
						baseLocation += "/";
				}
			}
		}

		/// <summary>
		/// Guards the setters of the configuration properties; the getters read without the lock.
		/// </summary>
		private readonly object _syncRoot = new object();
		private Thread checkerThread = null;
		/// <summary>
		/// Set by Dispose through StopChecker, which writes it under _syncChecker; the worker polls
		/// it between steps.
		/// </summary>
		private bool stopChecker = false;
		private readonly object _syncChecker = new object();

		/// <summary>
		/// Pause after each completed round, one hour by default; it is read when the round ends,
		/// so a change applies to the next wait.
		/// </summary>
		private TimeSpan waitToNextUpdate = new TimeSpan(0, 1, 0, 0);
		public TimeSpan WaitInterval {
			get { return waitToNextUpdate; }
			set {
				lock(this._syncRoot) {
					waitToNextUpdate = value;
				}
			}
		}

		/// <summary>
		/// Decides alone whether files are fetched when no BeforeDownload handler exists; otherwise
		/// it is only the handlers' starting value.
		/// </summary>
		bool automaticDownload = false;
		public bool AutomaticDownload {
			get { return automaticDownload; }
			set {
				lock(this._syncRoot) {
					automaticDownload = value;
				}
			}
		}

		/// <summary>
		/// InterruptWait signals it to wake the worker early; Wait resets it before each wait.
		/// </summary>
		private ManualResetEvent waitHandle = new ManualResetEvent(false);

		/// <summary>
		/// These events are raised on the worker thread, so UI handlers must marshal their own
		/// calls.
		/// </summary>
		public event MiscLib.FileLogs.Delegate_FLog_ColorLog Event_ColorLog;
		public event ExceptionEventHandler Exception;
		public event EventHandler BeforeUpdateFileList;
		public event EventHandler AfterUpdateFileList;
		public event FilesCheckedEventHandler BeforeFilesCheck;
		public event FilesCheckedEventHandler AfterFilesCheck;
		public event DownloadEventHandler BeforeDownload;
		public event DownloadEventHandler AfterDownload;
		public event DownloadingFileEventHandler DownloadingFile;

		protected virtual void OnLog(Color color, string text)
		{
			if(Event_ColorLog != null)
				Event_ColorLog(color, text);
		}

		protected virtual void OnException(Exception exception)
		{
			if(Exception != null) {
				Exception(this, new ExceptionEventArgs(exception));
			}
		}

		protected virtual void OnBeforeUpdateFileList()
		{
			if(BeforeUpdateFileList != null) {
				BeforeUpdateFileList(this, new EventArgs());
			}
		}

		protected virtual void OnAfterUpdateFileList()
		{
			if(AfterUpdateFileList != null) {
				AfterUpdateFileList(this, new EventArgs());
			}
		}

		protected virtual void OnBeforeFilesCheck(UpdateFileEntry[] Files)
		{
			if(BeforeFilesCheck != null) {
				BeforeFilesCheck(this, new UpdateFilesEventArgs(Files));
			}
		}

		protected virtual void OnAfterFilesCheck(UpdateFileEntry[] Files)
		{
			if(AfterFilesCheck != null) {
				AfterFilesCheck(this, new UpdateFilesEventArgs(Files));
			}
		}

		/// <summary>
		/// All handlers share one args object preset to AutomaticDownload, and its final Download
		/// value is returned, so with two handlers the later one's choice wins.
		/// </summary>
		protected virtual bool OnBeforeDownload(UpdateFileEntry[] Files)
		{
			if(BeforeDownload != null) {
				DownloadEventArgs e = new DownloadEventArgs(Files, AutomaticDownload);
				BeforeDownload(this, e);
				return e.Download;
			} else
				return AutomaticDownload;
		}

		protected virtual void OnAfterDownload(UpdateFileEntry[] Files, bool FilesDownloadedOk)
		{
			if(AfterDownload != null) {
				AfterDownload(this, new DownloadEventArgs(Files, FilesDownloadedOk));
			}
		}

		/// <summary>
		/// The three overloads build args with the given state, with state Progress and a
		/// percentage, or with state Error and the exception.
		/// </summary>
		protected virtual void OnDownloadingFile(UpdateFileEntry Entry, DownloadingFileState state)
		{
			if(DownloadingFile != null) {
				DownloadingFile(this,
								new DownloadingFileEventArgs(Entry, state));
			}
		}

		protected virtual void OnDownloadingFile(UpdateFileEntry Entry,
												 int progress)
		{
			if(DownloadingFile != null)
				DownloadingFile(this,
								new DownloadingFileEventArgs(Entry, progress));
		}

		protected virtual void OnDownloadingFile(UpdateFileEntry Entry,
												 Exception exception)
		{
			if(DownloadingFile != null)
				DownloadingFile(this,
								new DownloadingFileEventArgs(Entry, exception));
		}

		/// <summary>
		/// Log colours for normal steps and for failures.
		/// </summary>
		private Color ColorOK = Color.SaddleBrown;
		private Color ColorERR = Color.Red;

		/// <summary>
		/// Applied to the client only when the worker starts, so it must be set before the first
		/// StartUpdate.
		/// </summary>
		public IWebProxy WebProxy = null;

		/// <summary>
		/// Creates the worker without starting it. It is a background thread, so it does not keep
		/// the process alive, and it takes the caller's cultures so formatted text matches. A null
		/// baseLocation throws before baseDirectory is checked.
		/// </summary>
		public Updater(string baseLocation, string baseDirectory)
		{
			BaseLocation = baseLocation;
			if(baseDirectory == null)
				throw new ArgumentNullException("baseDirectory");
			BaseDirectory = baseDirectory.Trim();

			checkerThread =
				new Thread(UpdaterThreadBody) {
												  IsBackground = true,
												  CurrentCulture =
													  Thread.CurrentThread.CurrentCulture,
												  CurrentUICulture =
													  Thread.CurrentThread.
														 CurrentUICulture
											  };
		}

		/// <summary>
		/// The first call starts the worker; later calls signal the wait handle so a sleeping
		/// worker starts a new round at once. Must not be called after Dispose, which sets
		/// checkerThread to null.
		/// </summary>
		public void StartUpdate()
		{
			//aby pripadne neskutecne opozdeny start neinterup nasi ocekavanou zmenu
			if((checkerThread.ThreadState
				& System.Threading.ThreadState.Unstarted) == System.Threading.ThreadState.Unstarted)
				checkerThread.Start();
			else
				InterruptWait();
		}

		protected void InterruptWait()
		{
			waitHandle.Set();
		}


		protected bool StopChecker {
			get { return stopChecker; }
			set {
				lock(_syncChecker) {
					stopChecker = value;
				}
			}
		}

		/// <summary>
		/// Worker loop: each round raises Before/AfterUpdateFileList, Before/AfterFilesCheck,
		/// BeforeDownload, DownloadingFile per file and AfterDownload, then waits. One client
		/// serves every round and is disposed in finally.
		/// </summary>
		protected void UpdaterThreadBody()
		{
			WebClient Client = new WebClient();
			Client.BaseAddress = BaseLocation;
			if(WebProxy != null)
				Client.Proxy = WebProxy;
			try {
				while(!StopChecker) {
					OnLog(ColorOK,
						  "[Updater] BefforeUpdateFileList from " + baseLocation +
						  UpdaterFile + "\n");
					OnBeforeUpdateFileList();
					string xml;
					try {
						xml = Client.DownloadString(UpdaterFile);
					} catch(ThreadAbortException) {
						throw;
					} catch(Exception e) {
						OnLog(ColorERR,
							  "[Updater] UpdateFileList Ex=" + e.Message +
							  "\n");
						OnException(e);
						//nepovedl se, pockam 1 minutu a spoustim znova
						Wait(new TimeSpan(0, 1, 0));
						// After the one-minute pause, the loop condition re-checks StopChecker
						// before retrying.
						continue;
					}
					if(!StopChecker) {
						OnLog(ColorOK,
							  string.Format(
									  "[Updater] AfterUpdateFileList size={0}B\n",
									  xml.Length));
						OnAfterUpdateFileList();
					}

					//pokusim se zalohovat kopii na disku
					bool dirOkToWrite = true;
					// If the folder cannot be created the copy is not written, and the list is
					// then parsed from whatever an earlier round left at that path; a failure
					// there falls to the catch below.
					if(!Directory.Exists(
							Path.Combine(BaseDirectory, UpdaterDownloadDir))) {
						try {
							Directory.CreateDirectory(
									Path.Combine(BaseDirectory,
												 UpdaterDownloadDir));
						} catch(ThreadAbortException) {
							throw;
						} catch {
							dirOkToWrite = false;
						}
					}
					string updaterPathToWrite =
						Path.Combine(
								Path.Combine(BaseDirectory, UpdaterDownloadDir),
								UpdaterFile);
					UpdateFileEntry[] toDownload = new UpdateFileEntry[0];
					try {
						if(dirOkToWrite) {
							StreamWriter sw = new StreamWriter(updaterPathToWrite);
							sw.Write(xml);
							sw.Close();
						}


						if(!StopChecker) {
							// Parses the saved file rather than the downloaded string, so the disk
							// copy and the checked list match.
							UpdateFileList Files =
								new UpdateFileList(updaterPathToWrite);
							OnLog(ColorOK,
								  string.Format(
										  "[Updater] BeforeFilesCheck Count={0}\n",
										  Files.Count));
							OnBeforeFilesCheck(Files.ToArray());
							//porovnam stav na disku a zkontroluji jak to tam vypada
							toDownload = Files.CheckFiles();
							// Logs every entry of the full list, not only those that need
							// download.
							foreach(UpdateFileEntry file in Files.ToArray()) {
								OnLog(ColorOK,
									  string.Format("[Updater] {0}\n", file));
							}
							OnLog(ColorOK,
								  string.Format(
										  "[Updater] AfterFilesCheck Count={0}\n",
										  toDownload.Length));
							OnAfterFilesCheck(toDownload);
						}
					} catch(ThreadAbortException) {
						throw;
					} catch(Exception e) {
						OnLog(ColorERR,
							  "[Updater] UpdateFileList Ex=" + e.Message +
							  "\n");
						OnException(e);
						Wait(new TimeSpan(0, 1, 0));
						continue;
					}

					//nasleduje pripadny downalod
					if(!StopChecker && OnBeforeDownload(toDownload)) {
						//nasleduje samotny dowload
						bool dlok = true;
						// Fetches in list order and stops at the first failure or stop request;
						// dlok && also skips the call once dlok is false.
						foreach(UpdateFileEntry entry in toDownload) {
							dlok = dlok && DownloadFile(Client, entry);
							if(StopChecker || !dlok) {
								break;
							}
						}
						if(!StopChecker) {
							OnLog(ColorOK,
								  string.Format(
										  "[Updater] AfterDownload {0}\n",
										  toDownload));
							OnAfterDownload(toDownload, dlok);
						}
					}
					// Reached after both completed and declined downloads; a failed download waits
					// the full interval before the next round.
					Wait(waitToNextUpdate);
				}
			} catch(ThreadAbortException) {
			} finally {
				Client.Dispose();
			}
		}

		/// <summary>
		/// Returns at once when stopping; otherwise blocks until span passes or InterruptWait
		/// signals the handle.
		/// </summary>
		protected void Wait(TimeSpan span)
		{
			if(!StopChecker) {
				waitHandle.Reset();
				waitHandle.WaitOne(span);
			}
		}

		//vraci zda byl soubor stazen
		protected bool DownloadFile(WebClient Client, UpdateFileEntry Entry)
		{
			// Returns true once the file under the download folder has Entry.MD5hash. It returns
			// false on a path, folder, transfer or hash failure, each reported through
			// DownloadingFile.
			Stream remote = null;
			FileStream loc = null;
			OnDownloadingFile(Entry, DownloadingFileState.Start);
			// Places the target inside the download folder, turning '/' in the remote name into
			// the local separator.
			string updPath = Path.Combine(Path.Combine(BaseDirectory,
													   UpdaterDownloadDir),
										  Entry.FileName).Replace('/', Path.DirectorySeparatorChar);
			//kontrola cesty
			string updDir = Path.GetFullPath(Path.Combine(BaseDirectory, UpdaterDownloadDir)) + Path.DirectorySeparatorChar;
			// Rejects names whose full path leaves the download folder: '../app.exe' resolves to
			// BaseDirectory/app.exe, which lacks the folder prefix. The added separator also keeps
			// a sibling such as 'UpdaterX' from matching.
			if(!Path.GetFullPath(updPath).StartsWith(updDir, StringComparison.Ordinal)) {
				OnDownloadingFile(Entry, new ArgumentException("File outside " + updDir + ": " + Entry.FileName));
				return false;
			}
			if(!Directory.Exists(Path.GetDirectoryName(updPath))) {
				try {
					Directory.CreateDirectory(Path.GetDirectoryName(updPath));
				} catch(Exception ex) {
					OnDownloadingFile(Entry, ex);
					return false;
				}
			}
			string hsh = string.Empty;
			// An existing file whose hash already matches counts as downloaded and is not fetched
			// again.
			if(File.Exists(updPath)) {
				hsh = MD5.ComputeFromFile(updPath);
				if(hsh.Equals(Entry.MD5hash)) {
					if(!StopChecker)
						OnDownloadingFile(Entry, DownloadingFileState.Done);
					return true;
				}
			}
			try {
				remote = Client.OpenRead(Entry.FileName);
				// Create truncates any old copy, and ReadWrite lets the same stream be rewound and
				// hashed below.
				loc = new FileStream(updPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
				long done = 0;
				byte[] buffer = new byte[8192];
				int r = remote.Read(buffer, 0, buffer.Length);
				while(!StopChecker && r > 0) {
					loc.Write(buffer, 0, r);
					done += r;
					// Percentage of Entry.Size: 4096 of 16384 bytes gives 25. It is not clamped,
					// so a longer file reports more than 100.
					OnDownloadingFile(Entry,
									  Convert.ToInt32(
											  ((double)done / Entry.Size) *
											  100));
					r = remote.Read(buffer, 0, buffer.Length);
				}
				//take si vyradim motani hlavy pri nestihnuti ukoncit thread
				// a ziskat hash -> 99,99% soubor vsak bude stazen spravne a
				//o dalsi posuvani progressu se davat do zbytecnych nesnaz
				if(!StopChecker) {
					loc.Position = 0;
					hsh = MD5.Compute(loc);
				}
				//kontrola stazeni spravne
				if(!hsh.Equals(Entry.MD5hash)) {
					if(!StopChecker)
						OnDownloadingFile(Entry,
										  DownloadingFileState.InvalidHash);
					// Closed before deletion and set to null so finally does not close it again;
					// deletion errors are ignored.
					loc.Close();
					loc = null;
					try {
						File.Delete(updPath);
					} catch {
					}
					return false;
				}
				// Moves the verified file into BaseDirectory, deleting any existing target first.
				// Errors here are swallowed, leaving the file in the download folder while the
				// method still returns true.
				if(Entry.UpdateImmediately) {
					loc.Close();
					loc = null;
					try {
						string realUpdPath = Path.Combine(BaseDirectory,
														  Entry.FileName);
						string realUpdDir = Path.GetDirectoryName(realUpdPath);
						if(!Directory.Exists(realUpdDir))
							Directory.CreateDirectory(realUpdDir);
						else
							File.Delete(realUpdPath);
						File.Move(updPath, realUpdPath);
					} catch {
					}
				}
			} catch(Exception e) {
				// Open, transfer and hash failures end here as an Error event instead of reaching
				// the loop.
				OnDownloadingFile(Entry, e);
				return false;
			} finally {
				if(remote != null) {
					remote.Close();
				}
				if(loc != null) {
					loc.Close();
				}
			}
			if(!StopChecker)
				OnDownloadingFile(Entry, DownloadingFileState.Done);
			return true;
		}

		#region IDisposable Members

		/// <summary>
		/// Runs only once. It stops the worker by setting StopChecker, waking it, aborting it and
		/// joining until it ends; a worker that never started is only dropped.
		/// </summary>
		public void Dispose()
		{
			if(disposed)
				return;
			disposed = true;
			if(checkerThread != null) {
				StopChecker = true;
				if(!((checkerThread.ThreadState & System.Threading.ThreadState.Unstarted) ==
						System.Threading.ThreadState.Unstarted)) {
					InterruptWait();
					checkerThread.Abort();
					checkerThread.Join();
				}
				checkerThread = null;
			}
		}

		#endregion

		/// <summary>
		/// Close updater
		/// </summary>
		public void Close()
		{
			this.Dispose();
		}
	}

	public delegate void ExceptionEventHandler(object sender, ExceptionEventArgs e);
	public delegate void FilesCheckedEventHandler(object sender, UpdateFilesEventArgs e);
	public delegate void DownloadEventHandler(object sender, DownloadEventArgs e);
	public delegate void DownloadingFileEventHandler(object sender, DownloadingFileEventArgs e);

	/// <summary>
	/// Carried in DownloadingFileEventArgs.State; the Progress and Error constructors set their own
	/// states, and the others are passed in explicitly.
	/// </summary>
	public enum DownloadingFileState {
		Start,
		Progress,
		Done,
		InvalidHash,
		Error
	}

	/// <summary>
	/// Carries a failure from fetching or parsing the update list.
	/// </summary>
	public class ExceptionEventArgs : EventArgs
	{
		private readonly Exception exception;

		public ExceptionEventArgs(Exception exception)
		{
			this.exception = exception;
		}

		public Exception Exception {
			get { return this.exception; }
		}
	}

	/// <summary>
	/// Stores the given array reference, so handlers see the same array the worker uses.
	/// </summary>
	public class UpdateFilesEventArgs : EventArgs
	{
		private readonly UpdateFileEntry[] files;

		public UpdateFilesEventArgs(UpdateFileEntry[] files)
		{
			this.files = files;
		}

		public UpdateFileEntry[] Files {
			get { return this.files; }
		}
	}

	/// <summary>
	/// Download is writable so BeforeDownload handlers can allow or refuse fetching; in
	/// AfterDownload it tells whether every attempted file succeeded.
	/// </summary>
	public class DownloadEventArgs : UpdateFilesEventArgs
	{
		private bool download;

		public DownloadEventArgs(UpdateFileEntry[] files, bool download) :
			base(files)
		{
			this.download = download;
		}

		public bool Download {
			get { return this.download; }
			set { this.download = value; }
		}
	}

	/// <summary>
	/// Each constructor sets only the fields for its state: progress for Progress and exception for
	/// Error; the rest keep 0 or null.
	/// </summary>
	public class DownloadingFileEventArgs : EventArgs
	{
		private readonly UpdateFileEntry entry;
		private readonly int progress;
		private readonly DownloadingFileState state;
		private readonly Exception exception;

		public DownloadingFileEventArgs(UpdateFileEntry entry,
										DownloadingFileState state)
		{
			this.entry = entry;
			this.state = state;
		}

		public DownloadingFileEventArgs(UpdateFileEntry entry, int progress)
		{
			this.entry = entry;
			this.state = DownloadingFileState.Progress;
			this.progress = progress;
		}

		public DownloadingFileEventArgs(UpdateFileEntry entry,
										Exception exception)
		{
			this.entry = entry;
			this.state = DownloadingFileState.Error;
			this.exception = exception;
		}

		public UpdateFileEntry FileEntry {
			get { return entry; }
		}

		public int Progress {
			get { return this.progress; }
		}

		public DownloadingFileState State {
			get { return this.state; }
		}

		public Exception Exception {
			get { return this.exception; }
		}

	}
}
