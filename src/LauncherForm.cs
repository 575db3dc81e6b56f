/*
 * Shows the launcher window and drives one Patcher run at a time on a worker task, from the moment
 * the form is shown. The Patcher reports status through a callback that is marshalled to the UI
 * thread, and the finished task is handed to Finish there. The fields ready and busy decide what
 * the single action button does: play, retry, or nothing. Closing the form cancels the run so its
 * completion is ignored.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PatrolLauncher
{
	sealed class LauncherForm : Form
	{
		static readonly Color Night = Color.FromArgb(12, 34, 38);
		static readonly Color Ochre = Color.FromArgb(232, 168, 46);
		static readonly Color Mist  = Color.FromArgb(178, 204, 200);

		CancellationTokenSource cancel;
		Patcher patcher;
		bool ready, busy;

		readonly Label status  = new Label();
		readonly Label detail  = new Label();
		readonly Label footer  = new Label();
		readonly ProgressBar bar = new ProgressBar();
		readonly Button action = new Button();
		readonly LinkLabel folder = new LinkLabel();
		readonly LinkLabel playOld = new LinkLabel();

		public LauncherForm()
		{
			Text = "Patrol Mayhem · Harvest";
			ClientSize = new Size(760, 540);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			BackColor = Night;
			ForeColor = Color.White;
			Font = new Font("Segoe UI", 10f);
			AutoScaleDimensions = new SizeF(96f, 96f);
			AutoScaleMode = AutoScaleMode.Dpi;

			// Prefer the game's own icon once installed; the running launcher's otherwise.
			var gameIcon = Path.Combine(Program.Dir, "Harvest.exe");
			// Any failure to read either icon leaves the default form icon.
			try { Icon = File.Exists(gameIcon) ? Icon.ExtractAssociatedIcon(gameIcon) : Icon.ExtractAssociatedIcon(Patcher.Running); }
			catch (Exception) { }

			var art = new PictureBox { Bounds = new Rectangle(0, 0, 760, 380), SizeMode = PictureBoxSizeMode.StretchImage };
			// When the banner resource is absent, the picture box stays empty.
			// The copy keeps the banner once its stream is closed; GDI+ may read the stream again to paint.
			using (var s = typeof(LauncherForm).Assembly.GetManifestResourceStream("banner.jpg"))
				if (s != null) using (var image = Image.FromStream(s)) art.Image = new Bitmap(image);
			Controls.Add(art);

			status.SetBounds(28, 394, 520, 30);
			status.Font = new Font("Segoe UI Semibold", 14f);
			status.Text = "Starting";

			detail.SetBounds(30, 426, 520, 22);
			detail.ForeColor = Mist;

			bar.SetBounds(30, 456, 520, 14);
			bar.Style = ProgressBarStyle.Continuous;

			action.SetBounds(578, 410, 154, 58);
			action.FlatStyle = FlatStyle.Flat;
			action.FlatAppearance.BorderSize = 0;
			action.BackColor = Ochre;
			action.ForeColor = Night;
			action.Font = new Font("Segoe UI Black", 15f);
			action.Text = "WAIT";
			action.Enabled = false;
			// While a run is in progress neither flag allows a new one; after a failure busy is
			// false and ready is not, so the button retries.
			action.Click += (s, e) => { if (ready) Play(); else if (!busy) Begin(); };

			folder.SetBounds(30, 500, 420, 22);
			folder.LinkColor = Mist;
			folder.ActiveLinkColor = Ochre;
			folder.Text = "Game folder: " + Program.Dir;
			folder.LinkClicked += delegate
			{
				if (Directory.Exists(Program.Dir)) Process.Start("explorer.exe", "\"" + Program.Dir + "\"");
			};

			playOld.SetBounds(578, 476, 160, 22);
			playOld.LinkColor = Mist;
			playOld.Text = "Play without updating";
			playOld.Visible = false;
			playOld.LinkClicked += delegate { Play(); };

			footer.SetBounds(460, 500, 272, 22);
			footer.ForeColor = Mist;
			footer.TextAlign = ContentAlignment.MiddleRight;
			string cur = Patcher.InstalledVersion(Program.Dir);
			footer.Text = cur != null ? "Installed: " + cur : "";

			Controls.AddRange(new Control[] { status, detail, bar, action, folder, playOld, footer });
			art.SendToBack();
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Begin();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (cancel != null) cancel.Cancel();
			base.OnFormClosing(e);
		}

		void Begin()
		{
			busy = true; ready = false;
			action.Enabled = false; action.Text = "WAIT";
			playOld.Visible = false;

			// Each run gets a fresh token source, which Finish checks to tell whether the form was
			// closing.
			cancel = new CancellationTokenSource();
			patcher = new Patcher { Source = Program.Source, Dir = Program.Dir, Cancel = cancel.Token };
			// Reports arriving before the window handle exists are dropped, since BeginInvoke
			// needs a handle.
			patcher.Report = (st, de, fr) => { if (IsHandleCreated) BeginInvoke(new Action(() => Show(st, de, fr))); };

			// The continuation posts Finish to the UI thread whether the task succeeded, failed or
			// was cancelled.
			Task.Run(patcher.Run).ContinueWith(t => BeginInvoke(new Action(() => Finish(t))));
		}

		void Show(string st, string de, double fr)
		{
			status.Text = st;
			detail.Text = de;
			// A negative fraction switches to an indeterminate marquee; otherwise 0.425 becomes
			// 42, clamped to 0–100.
			if (fr < 0) bar.Style = ProgressBarStyle.Marquee;
			else { bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(100, (int)(fr * 100))); }

			// The button text follows the status wording, so changing those prefixes in Patcher
			// changes this too.
			if (st.StartsWith("Downloading")) action.Text = "UPDATING";
			else if (st.StartsWith("Installing")) action.Text = "INSTALLING";
		}

		void Finish(Task<Patcher.Outcome> t)
		{
			busy = false;
			// A cancelled or closing run shows nothing, leaving the form as it is while it closes.
			if (t.IsCanceled || cancel.IsCancellationRequested) return;

			if (t.IsFaulted)
			{
				var err = t.Exception.GetBaseException();
				// A Patcher.Failure has a message already meant for people; network
				// trouble gets a plain explanation.
				status.Text = "Could not update";
				detail.Text = err is Patcher.Failure ? err.Message
					: err is System.Net.Http.HttpRequestException || err is System.Net.WebException || err is TaskCanceledException
						? "Could not reach the update server. Check your connection and press Retry."
						: err.Message;
				bar.Style = ProgressBarStyle.Continuous; bar.Value = 0;
				action.Text = "RETRY"; action.Enabled = true;
				// Playing the old version is offered only if the game executable is already on
				// disk.
				playOld.Visible = File.Exists(Path.Combine(Program.Dir, patcher.Exe));
				return;
			}

			if (t.Result == Patcher.Outcome.UpdatedSelf)
			{
				// After a self-update, a new launcher process is started and this one closes.
				Program.AfterInstall(patcher);
				Program.Restart();
				Close();
				return;
			}

			Program.AfterInstall(patcher);
			footer.Text = "Installed: " + patcher.Version;
			ready = true;
			action.Text = "PLAY";
			action.Enabled = true;
			action.Focus();
		}

		void Play()
		{
			// Falls back to Harvest.exe when there is no Patcher or no Exe name; the form closes
			// only if starting succeeds.
			try { Program.StartGame(patcher?.Exe ?? "Harvest.exe"); Close(); }
			catch (Exception e) { status.Text = "Could not start the game"; detail.Text = e.Message; }
		}
	}
}
