/*
 * Runs the guiding window: a timer tick reads the star from the capture, turns it into an error
 * against the aim point, averages the last four when set, plots it and, while locked on, queues
 * one correction at a time to the thread pool. correct reads the temperature, then either dithers
 * or pulses both axes through the Controller, records the correction and adds each distance to the
 * drift record of its direction. Release runs go to a background thread that updates the controls
 * by name through the Invoke-marshalled Set and Get methods. The correcting flag is shared by the
 * timer and the worker.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// Main window: the guide error plot fed by the capture timer, the controller connection, the
	/// exposure run and the logs.
	/// </summary>
	public class main : Form
	{
		public Setting S;
		public Language LC;
		/// <summary>
		/// Synchronized wrappers, as correct adds to Control on a thread-pool thread while the UI
		/// thread reads these lists.
		/// </summary>
		public ArrayList Errors = ArrayList.Synchronized(new ArrayList());
		public ArrayList Control = ArrayList.Synchronized(new ArrayList());
		public ArrayList Releases = ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// correct matches these by direction text, not by index.
		/// </summary>
		public Lean[] LEAN = new Lean[4] { new Lean("E"), new Lean("W"), new Lean("N"), new Lean("S") };
		public Video video = new Video();
		public Controller ctrl;
		public ErrTrend errtrend;
		public bool lockon;
		public bool now_exposing;
		public bool dither_set;
		public bool dither_comp;
		public double calTemp;
		/// <summary>
		/// The voice file beside the executable; MSGBOX plays it when it exists, else a system
		/// sound.
		/// </summary>
		public string my_voice = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "voice.wav");
		internal CmdMon cmdmon;

		internal GenericPort port;
		private RELEASE REL;
		private Thread releaser;

		/// <summary>
		/// aim is the frame centre until lock-on, then the star's place at lock-on or after the
		/// last dither. latest is the newest error as drawn.
		/// </summary>
		private PointF aim;
		private PointF star_now;
		private point latest = new point(0, 0);
		/// <summary>
		/// The last raw errors, at most four, for averaging.
		/// </summary>
		private ArrayList recent = new ArrayList();
		/// <summary>
		/// Set on the UI thread and cleared on the pool thread, so only one correction runs at a
		/// time.
		/// </summary>
		private volatile bool correcting;
		/// <summary>
		/// Last slew direction per axis (0 X, 1 Y), "" before the first slew; a change adds
		/// backlash.
		/// </summary>
		private string[] last_direction = new string[2] { "", "" };
		private Random rnd = new Random();

		private IContainer components;
		private System.Windows.Forms.Timer capture;
		public Locus locus;
		public Grouper release_group;
		public Label dither;
		private Button connect;
		private Label portLabel;
		private CheckBox lockonCheck;
		private CheckBox controlLogCheck;
		private Button cmdmonButton;
		private Button trendButton;
		private Button logButton;
		private Label temperature;
		private TextBox textBoxTMP;
		private Button release;
		private Button pause;
		/// <summary>
		/// Control names of the release value labels, found by SetText; the captions match them by
		/// index.
		/// </summary>
		private static readonly string[] value_names = new string[] {
			"loop", "Turn", "Counter", "expose", "Delay", "Delay2", "Delay3", "Progress" };
		private static readonly string[] value_captions = new string[] {
			"ループ", "ターン", "カウンタ", "露出", "遅延", "遅延2", "インターバル", "残り(分)" };

		/// <summary>
		/// Order matters: LC is loaded before translate, S before Shrink and the port, the port
		/// before the Controller, and LC and S before ErrTrend reads them.
		/// </summary>
		public main()
		{
			LC = new Language();
			LC.load_massage(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorvaDor.lng"));
			S = Setting.load();
			InitializeComponent();
			translate(Controls);
			this.Text = myname(0) + " " + myname(1);
			if (S.current.shrink) Shrink.do_it(this);
			port = new GenericPort(S.current.PortType, S.current, 1);
			ctrl = new Controller(this, port);
			errtrend = new ErrTrend(this);
			REL = new RELEASE(this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				port.Dispose();
				errtrend.Dispose();
				if (components != null) components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Recurses so controls inside the release group are translated too.
		/// </summary>
		private void translate(Control.ControlCollection controls)
		{
			foreach (Control c in controls)
			{
				c.Text = LC.get_massage(c.Text);
				translate(c.Controls);
			}
		}

		/// <summary>
		/// 0: product name, 1: version.
		/// </summary>
		public string myname(int i)
		{
			AssemblyName an = GetType().Assembly.GetName();
			return (i == 0) ? an.Name : an.Version.ToString();
		}

		public bool is_Addin()
		{
			return S.current.releaseAddin != "";
		}

		private delegate void SetTextCallback(string name, string text);
		private delegate void SetColorCallback(string name, Color color);
		private delegate string GetTextCallback(string name);
		private delegate void visibleCallback(Control c, bool v);

		/// <summary>
		/// The Set and Get calls come from the release and correction threads; they run on the UI
		/// thread and find the control by name anywhere on the form.
		/// </summary>
		public void SetText(string name, string text)
		{
			if (InvokeRequired)
			{
				Invoke(new SetTextCallback(SetText), new object[] { name, text });
				return;
			}
			// The first control found with the name is used, so the name must exist on the form.
			Controls.Find(name, true)[0].Text = text;
		}

		public void SetBackColor(string name, Color color)
		{
			if (InvokeRequired)
			{
				Invoke(new SetColorCallback(SetBackColor), new object[] { name, color });
				return;
			}
			Controls.Find(name, true)[0].BackColor = color;
		}

		public void SetForeColor(string name, Color color)
		{
			if (InvokeRequired)
			{
				Invoke(new SetColorCallback(SetForeColor), new object[] { name, color });
				return;
			}
			Controls.Find(name, true)[0].ForeColor = color;
		}

		public string GetText(string name)
		{
			if (InvokeRequired)
			{
				// Invoke returns the UI thread's result to the calling thread.
				return (string)Invoke(new GetTextCallback(GetText), new object[] { name });
			}
			return Controls.Find(name, true)[0].Text;
		}

		public void visible(Control c, bool v)
		{
			if (InvokeRequired)
			{
				Invoke(new visibleCallback(visible), new object[] { c, v });
				return;
			}
			c.Visible = v;
		}

		/// <summary>
		/// Resets the release display when a run ends.
		/// </summary>
		public void releaseClear()
		{
			foreach (string name in value_names)
			{
				SetText(name, "");
			}
			SetBackColor("release", Color.DimGray);
		}

		private void main_Load(object sender, EventArgs e)
		{
			locus.Initialize(true);
			// The interval comes from the settings before the timer starts.
			capture.Interval = S.current.CuptureInterval;
			capture.Start();
		}

		private void main_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Stopped first so no tick queues a correction after the port is closed.
			capture.Stop();
			if (cmdmon != null && !cmdmon.IsDisposed) cmdmon.Close();
			port.close_port();
			S.save();
		}

		/// <summary>
		/// Draws the error of each frame; while locked on, hands one correction at a time to a
		/// worker thread.
		/// </summary>
		private void capture_Tick(object sender, EventArgs e)
		{
			star_now = video.DScap.star();
			// Before lock-on the error is the offset from the frame centre: star at (330, 250) in
			// 640 by 480 gives (10, 10).
			if (!lockon) aim = new PointF(video.DScap.videoWidth / 2F, video.DScap.videoHeight / 2F);
			point error = new point(star_now.X - aim.X, star_now.Y - aim.Y);
			recent.Add(error);
			// Early frames average fewer samples: (2, 0) and (4, 0) give x 3.
			if (recent.Count > 4) recent.RemoveAt(0);
			if (S.current.UseAverage)
			{
				error = new point(0, 0);
				foreach (point p in recent)
				{
					error.x += p.x / recent.Count;
					error.y += p.y / recent.Count;
				}
			}
			latest = error;
			locus.draw(error.x, error.y, DateTime.Now);
			// Frames that arrive during a correction are plotted but not corrected.
			if (lockon && !correcting)
			{
				correcting = true;
				ThreadPool.QueueUserWorkItem(new WaitCallback(correct), error);
			}
		}

		/// <summary>
		/// Reads the temperature, then either dithers (once after each frame of a run) or corrects
		/// both axes and records the correction.
		/// </summary>
		internal void correct(object error)
		{
			try
			{
				// TryParse writes calTemp directly; a failed parse sets it to 0 and leaves the
				// text box unchanged.
				COM_buffer t = ctrl.send_command("TEMP", 0);
				if (t.control == 0x00
					&& double.TryParse(Encoding.ASCII.GetString(t.buffer), NumberStyles.Float, CultureInfo.InvariantCulture, out calTemp))
				{
					SetText("textBoxTMP", calTemp.ToString("0.0"));
				}
				// Dithers only when none is set, a diameter is configured and no exposure is open.
				if (!dither_set && S.current.ditherdiameter > 0 && !now_exposing)
				{
					dither_set = true;
					dither_comp = false;
					// A random offset within the dither circle; diameter 10, r 3 and angle 0 move
					// 3 toward E and nothing on Y, as a zero time sends no slew.
					double r = rnd.NextDouble() * S.current.ditherdiameter / 2;
					double a = rnd.NextDouble() * 2 * Math.PI;
					guide(r * Math.Cos(a), "E", "W", 0);
					guide(r * Math.Sin(a), "N", "S", 1);
					// The star's place read by the latest tick becomes the new aim.
					aim = star_now;
					dither_comp = true;
				}
				else
				{
					controllog c = new controllog();
					c.at = DateTime.Now;
					// from is the error handed over at the tick; to is the newest error drawn once
					// both axes finish.
					c.from = (point)error;
					c.Xaxis = guide(c.from.x, "E", "W", 0);
					c.Yaxis = guide(c.from.y, "N", "S", 1);
					c.to = latest;
					Control.Add(c);
					// An axis with no slew keeps direction "" and matches no drift record.
					foreach (axislog axis in new axislog[] { c.Xaxis, c.Yaxis })
					{
						foreach (Lean lean in LEAN)
						{
							if (lean.B.direction == axis.direction) lean.B.distance.Add(axis.distance);
						}
					}
				}
			}
			catch (InvalidOperationException)
			{
			}
			finally
			{
				// Cleared in finally so a failed correction never stops later ones.
				correcting = false;
			}
		}

		/// <summary>
		/// Moves one axis toward plus for a positive error, adding the backlash when the axis
		/// reverses.
		/// </summary>
		private axislog guide(double error, string plus, string minus, int axis)
		{
			axislog a = new axislog();
			a.distance = Math.Abs(error);
			a.vfactor = S.current.vfactor;
			// Example: 2.5 px, GuideTime 100, vfactor 1.2 gives 300 ms; results below 1 truncate
			// to 0 and send nothing.
			a.time = (int)(a.distance * S.current.GuideTime * a.vfactor);
			if (a.time > 0)
			{
				a.direction = (error > 0) ? plus : minus;
				// The first slew of an axis adds no backlash, only a reversal does.
				if (last_direction[axis] != "" && last_direction[axis] != a.direction) a.backlash = S.current.Backlash;
				last_direction[axis] = a.direction;
				a.commandtime = a.time + a.backlash;
				// The direction goes first because the channel applies the last direction to the
				// next SLEW G; send_command sets bit 31, so the time counts as milliseconds.
				ctrl.send(a.direction, 0);
				a.resulte = ctrl.send_command("SLEW G", a.commandtime).control;
			}
			return a;
		}

		private void lockonCheck_CheckedChanged(object sender, EventArgs e)
		{
			// aim is taken before lockon turns on, so the first locked tick measures from the
			// star's place at the click.
			aim = star_now;
			lockon = lockonCheck.Checked;
		}

		private void controlLogCheck_CheckedChanged(object sender, EventArgs e)
		{
			S.ControlLog = controlLogCheck.Checked;
		}

		/// <summary>
		/// Opens the first controller found, or closes the open one.
		/// </summary>
		private void connect_Click(object sender, EventArgs e)
		{
			if (port.isOpen)
			{
				port.close_port();
			}
			else
			{
				ArrayList ports = port.get_ports(16);
				if (ports.Count > 0)
				{
					port.open_port((string)ports[0]);
				}
				else
				{
					MSGBOX.Show(LC.get_massage("コントローラが見つかりません。"), Text,
						MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, my_voice), this);
				}
			}
			// Refreshed after both branches so the labels show the real port state, including a
			// failed open.
			connect.Text = LC.get_massage(port.isOpen ? "切断" : "接続");
			portLabel.Text = port.isOpen
				? port.DevicePath + "\r\nH/W " + port.HardRevision + "  S/W " + port.SoftRevision : "";
		}

		private void cmdmonButton_Click(object sender, EventArgs e)
		{
			// A closed monitor is disposed, so a new one is built.
			if (cmdmon == null || cmdmon.IsDisposed) cmdmon = new CmdMon(this);
			cmdmon.Show();
		}

		private void trendButton_Click(object sender, EventArgs e)
		{
			errtrend.Show();
			// Passes Errors itself, so the trend repaints with the live list.
			errtrend.draw_array(Errors);
		}

		private void logButton_Click(object sender, EventArgs e)
		{
			Logger log = new Logger(this);
			try
			{
				// Each guarded output shows its own message, so a failure there still lets the
				// next output run.
				log.ErrorLogOutput();
			}
			catch
			{
				MSGBOX.Show(LC.get_massage("エラーログを出力出来ません。"), Text,
					MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, my_voice), this);
			}
			log.ControlLogOutput();
			try
			{
				log.ReleasesOutput();
			}
			catch
			{
				MSGBOX.Show(LC.get_massage("レリーズ") + "\r\n" + LC.get_massage("出力は中止されました。"), Text,
					MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, my_voice), this);
			}
		}

		/// <summary>
		/// Starts a run on a background thread, once at a time.
		/// </summary>
		private void release_Click(object sender, EventArgs e)
		{
			// A second click while a run is alive is ignored.
			if (releaser != null && releaser.IsAlive) return;
			releaser = new Thread(new ThreadStart(REL.releaseWorker));
			releaser.IsBackground = true;
			releaser.Start();
		}

		private void pause_Click(object sender, EventArgs e)
		{
			REL.Pause = !REL.Pause;
		}

		private Button button(string name, string text, int x, int y, int w, int h, EventHandler click)
		{
			Button b = new Button();
			b.Name = name;
			b.Text = text;
			b.Location = new Point(x, y);
			b.Size = new Size(w, h);
			b.Click += click;
			return b;
		}

		private Label label(string name, string text, int x, int y, int w, int h)
		{
			Label l = new Label();
			l.Name = name;
			l.Text = text;
			l.Location = new Point(x, y);
			l.Size = new Size(w, h);
			return l;
		}

		/// <summary>
		/// The eight value labels form a grid of four columns: index 5 goes to x 125 + 112 = 237, y
		/// 22 + 68 = 90, with its caption 20 px above.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			this.capture = new System.Windows.Forms.Timer(this.components);
			this.locus = new Locus();
			this.release_group = new Grouper();
			this.lockonCheck = new CheckBox();
			this.controlLogCheck = new CheckBox();
			this.textBoxTMP = new TextBox();
			this.SuspendLayout();
			this.capture.Tick += new EventHandler(this.capture_Tick);
			this.locus.Name = "locus";
			this.locus.Location = new Point(10, 10);
			this.locus.Size = new Size(320, 240);
			this.locus.ForeColor = Color.Gray;
			this.connect = button("connect", "接続", 345, 10, 120, 28, new EventHandler(this.connect_Click));
			this.portLabel = label("portLabel", "", 345, 42, 245, 46);
			this.portLabel.AutoEllipsis = true;
			this.portLabel.UseMnemonic = false;
			this.lockonCheck.Name = "lockonCheck";
			this.lockonCheck.Text = "ロックオン";
			this.lockonCheck.Location = new Point(345, 90);
			this.lockonCheck.Size = new Size(200, 22);
			this.lockonCheck.CheckedChanged += new EventHandler(this.lockonCheck_CheckedChanged);
			this.controlLogCheck.Name = "controlLogCheck";
			this.controlLogCheck.Text = "制御ログ";
			this.controlLogCheck.Location = new Point(345, 112);
			this.controlLogCheck.Size = new Size(200, 22);
			this.controlLogCheck.CheckedChanged += new EventHandler(this.controlLogCheck_CheckedChanged);
			this.cmdmonButton = button("cmdmonButton", "コマンドモニタ", 345, 138, 160, 26, new EventHandler(this.cmdmonButton_Click));
			this.trendButton = button("trendButton", "エラートレンド", 345, 168, 160, 26, new EventHandler(this.trendButton_Click));
			this.logButton = button("logButton", "ログ出力", 345, 198, 160, 26, new EventHandler(this.logButton_Click));
			this.temperature = label("temperature", "温度", 345, 232, 50, 20);
			this.textBoxTMP.Name = "textBoxTMP";
			this.textBoxTMP.ReadOnly = true;
			this.textBoxTMP.Location = new Point(400, 229);
			this.textBoxTMP.Size = new Size(60, 20);
			this.dither = label("dither", "ディザ", 475, 232, 110, 20);
			this.release_group.Name = "release_group";
			this.release_group.Text = "レリーズ";
			this.release_group.Location = new Point(10, 260);
			this.release_group.Size = new Size(580, 160);
			this.release = button("release", "レリーズ", 10, 22, 100, 56, new EventHandler(this.release_Click));
			this.pause = button("pause", "中  断", 10, 90, 100, 56, new EventHandler(this.pause_Click));
			this.release.BackColor = this.pause.BackColor = Color.DimGray;
			this.release.ForeColor = this.pause.ForeColor = Color.White;
			this.release_group.Controls.Add(this.release);
			this.release_group.Controls.Add(this.pause);
			for (int i = 0; i < value_names.Length; i++)
			{
				int x = 125 + (i % 4) * 112;
				int y = 22 + (i / 4) * 68;
				this.release_group.Controls.Add(label(value_names[i] + "Caption", value_captions[i], x, y, 105, 18));
				Label value = label(value_names[i], "", x, y + 20, 105, 36);
				value.BorderStyle = BorderStyle.Fixed3D;
				value.TextAlign = ContentAlignment.MiddleCenter;
				this.release_group.Controls.Add(value);
			}
			this.AutoScaleMode = AutoScaleMode.None;
			this.ClientSize = new Size(600, 430);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "main";
			this.Controls.AddRange(new Control[] { this.locus, this.connect, this.portLabel, this.lockonCheck,
				this.controlLogCheck, this.cmdmonButton, this.trendButton, this.logButton, this.temperature,
				this.textBoxTMP, this.dither, this.release_group });
			this.Load += new EventHandler(this.main_Load);
			this.FormClosing += new FormClosingEventHandler(this.main_FormClosing);
			this.ResumeLayout(false);
		}
	}
}
