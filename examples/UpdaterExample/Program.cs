/*
 * Console example that runs one update pass: base location and base directory come from the two
 * arguments, downloads start automatically, updater events are written to the console, and a
 * window hosting TemplateControl keeps the process alive until it is closed.
 */
using System;
using System.Windows.Forms;
using UpdateLib;

namespace UpdaterExample
{
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			// Fewer than two arguments prints usage and exits with code 1 before any updater is
			// created.
			if(args.Length < 2) {
				Console.Error.WriteLine("usage: UpdaterExample <baseLocation> <baseDirectory>");
				return 1;
			}

			Updater updater = new Updater(args[0], args[1]);
			updater.AutomaticDownload = true;
			updater.Event_ColorLog += (color, text) => Console.Write(text);
			updater.DownloadingFile += (sender, e) => {
				// The exception message is read only in the Error state, so other states never
				// touch e.Exception.
				Console.WriteLine("{0} {1} {2}%{3}", e.FileEntry.FileName, e.State, e.Progress,
								  e.State == DownloadingFileState.Error ? " " + e.Exception.Message : "");
			};
			updater.Exception += (sender, e) => Console.WriteLine("Exception: " + e.Exception.Message);
			updater.StartUpdate();

			Form form = new Form();
			form.Text = "UpdaterExample";
			form.Controls.Add(new TemplateControl() { Dock = DockStyle.Fill });
			// Closing the window also closes the updater before Application.Run returns.
			form.FormClosed += (sender, e) => updater.Close();
			Application.Run(form);
			return 0;
		}
	}
}
