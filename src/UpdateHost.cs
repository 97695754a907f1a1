using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class UpdateHost : Form {
	private readonly ConnectorFeed feed = new ConnectorFeed();
	private readonly Label message = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
	private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300000 };
	private Process child;
	private bool checking, stopping;
	private string runningVersion;

	[STAThread]
	private static int Main(string[] args) {
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		// Headless mode: no mutex or window, exit code 1 on failure.
		if (args.Length == 1 && args[0] == "--prepare") {
			try {
				new ConnectorFeed().Prepare(delegate {});
				return 0;
			} catch (Exception exception) {
				Console.Error.WriteLine(exception.Message);
				return 1;
			}
		}
		bool created;
		// Local\ limits this to one host per session. The using holds the mutex until the form
		// closes.
		using (var once = new Mutex(true, @"Local\STYConnectorUpdateHost", out created)) {
			if (!created) {
				MessageBox.Show("连接器已打开，请查看任务栏。");
				return 0;
			}
			Application.EnableVisualStyles();
			Application.Run(new UpdateHost());
		}
		return 0;
	}

	private UpdateHost() {
		Text = "veltatec · 连接器更新";
		ClientSize = new Size(420, 112);
		StartPosition = FormStartPosition.CenterScreen;
		Controls.Add(message);
		Shown += async delegate { await Check(); timer.Start(); };
		timer.Tick += async delegate { await Check(); };
		FormClosing += delegate(object sender, FormClosingEventArgs e) {
			// Closing is refused while the connector runs, so its exit can still trigger a switch.
			if (child != null && !child.HasExited) { e.Cancel = true; WindowState = FormWindowState.Minimized; return; }
			stopping = true;
			timer.Stop();
		};
	}

	private void Report(string value) {
		// Called from the worker thread. The handle can go away between this check and
		// BeginInvoke.
		if (stopping || !IsHandleCreated) return;
		try { BeginInvoke((Action)delegate { message.Text = value; }); } catch (InvalidOperationException) {}
	}

	private async Task Check() {
		// Stops a timer tick from starting a second check during a long download. All reads happen
		// on the UI thread.
		if (checking || stopping) return;
		checking = true;
		try {
			string version;
			try { version = await Task.Run(() => feed.Prepare(Report)); }
			catch (Exception exception) {
				// Falls back to the newest installed copy when the feed fails.
				version = feed.LatestInstalled();
				message.Text = "更新检查失败 · " + exception.Message;
				if (version == null) {
					message.Text += "\n五分钟后自动重试，也可关闭后重新打开。";
					return;
				}
			}
			if (stopping) return;
			if (child == null) Open(version);
			else if (version != runningVersion) message.Text = version + " 已就绪，关闭当前连接器窗口后自动切换。";
		} catch (Exception exception) {
			message.Text = "连接器启动失败 · " + exception.Message;
		} finally { checking = false; }
	}

	private void Open(string version) {
		child = feed.Start(version);
		runningVersion = version;
		child.Exited += delegate { ReportExit(); };
		// The handler is attached before events are enabled, so an early exit is not missed.
		child.EnableRaisingEvents = true;
		message.Text = "连接器 " + version + " 正在运行，每五分钟检查更新。";
		WindowState = FormWindowState.Minimized;
	}

	private void ReportExit() {
		if (stopping) return;
		// Exited fires on a pool thread, so form state is changed on the UI thread.
		BeginInvoke((Action)delegate {
			child.Dispose();
			child = null;
			var installed = feed.LatestInstalled();
			// Closing succeeds here because child is already null.
			if (installed == null || installed == runningVersion) { Close(); return; }
			try { Open(installed); } catch (Exception exception) { message.Text = exception.Message; WindowState = FormWindowState.Normal; }
		});
	}
}
