/*
 * Runs a small HTTP server behind a Windows Forms window. The constructor builds the controls,
 * reads Settings, opens a DataAccess and starts a TcpListener whose accept loop runs on a
 * background thread. Each accepted socket becomes a Client served on its own background thread,
 * and the Client calls back into Response, which hands the request to whichever DataAccess is
 * current at that moment. The controls write the sort, page size, port and data source into
 * Settings; a port change restarts the listener and a new data source reopens the database. A
 * failure to open either one is shown in a label instead of being thrown.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace VALREREL.NORTETIX
{
	/// <summary>
	/// Main window: loads the settings, opens the database, listens on the port and hands each
	/// connection to a Client on a thread of its own. Its controls change the settings.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private Settings settings;
		private DataAccess dataAccess;
		private TcpListener listener;

		private System.Windows.Forms.Label addressLabel;
		private System.Windows.Forms.Label sortLabel;
		private System.Windows.Forms.ComboBox sortBox;
		private System.Windows.Forms.Label itemsLabel;
		private System.Windows.Forms.NumericUpDown itemsBox;
		private System.Windows.Forms.Label portLabel;
		private System.Windows.Forms.NumericUpDown portBox;
		private System.Windows.Forms.TextBox dataSourceBox;
		private System.Windows.Forms.Button openButton;
		private System.Windows.Forms.Label statusLabel;

		public MainForm()
		{
			// The controls must exist first, because openDatabase and startListening write their
			// results into statusLabel and addressLabel.
			InitializeComponent();

			settings = new Settings();
			settings.retrieveSettings();
			openDatabase();
			startListening();

			// The current values; the handlers are joined after, so showing them saves nothing.
			sortBox.SelectedItem = settings.SortBy;
			itemsBox.Value = settings.Items;
			portBox.Value = settings.Port;
			int source = settings.ConnectionString.IndexOf("Data Source=");
			// "Data Source=" is 12 characters, so everything after it is shown; the default
			// "Provider=VFPOLEDB.1;Collating Sequence=MACHINE;Data Source=DBF\CCRDB.DBC" shows
			// "DBF\CCRDB.DBC".
			dataSourceBox.Text = source < 0 ? string.Empty : settings.ConnectionString.Substring(source + 12);
			sortBox.SelectedIndexChanged += new EventHandler(sortBox_SelectedIndexChanged);
			itemsBox.ValueChanged += new EventHandler(itemsBox_ValueChanged);
			portBox.ValueChanged += new EventHandler(portBox_ValueChanged);
			openButton.Click += new EventHandler(openButton_Click);
		}

		/// <summary>
		/// Closing the window stops listening and closes the database.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The listener is stopped before the database is closed.
				stopListening();
				if (dataAccess != null)
					dataAccess.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.addressLabel = new System.Windows.Forms.Label();
			this.sortLabel = new System.Windows.Forms.Label();
			this.sortBox = new System.Windows.Forms.ComboBox();
			this.itemsLabel = new System.Windows.Forms.Label();
			this.itemsBox = new System.Windows.Forms.NumericUpDown();
			this.portLabel = new System.Windows.Forms.Label();
			this.portBox = new System.Windows.Forms.NumericUpDown();
			this.dataSourceBox = new System.Windows.Forms.TextBox();
			this.openButton = new System.Windows.Forms.Button();
			this.statusLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			this.addressLabel.Location = new System.Drawing.Point(8, 8);
			this.addressLabel.Name = "addressLabel";
			this.addressLabel.Size = new System.Drawing.Size(376, 20);
			this.sortLabel.Location = new System.Drawing.Point(8, 36);
			this.sortLabel.Name = "sortLabel";
			this.sortLabel.Size = new System.Drawing.Size(100, 20);
			this.sortLabel.Text = "Sort by";
			this.sortBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.sortBox.Items.AddRange(new object[] { Sort.Title, Sort.Date });
			this.sortBox.Location = new System.Drawing.Point(112, 34);
			this.sortBox.Name = "sortBox";
			this.sortBox.Size = new System.Drawing.Size(100, 21);
			this.itemsLabel.Location = new System.Drawing.Point(8, 64);
			this.itemsLabel.Name = "itemsLabel";
			this.itemsLabel.Size = new System.Drawing.Size(100, 20);
			this.itemsLabel.Text = "Items per page";
			this.itemsBox.Location = new System.Drawing.Point(112, 62);
			this.itemsBox.Minimum = 1;
			this.itemsBox.Maximum = 1000;
			this.itemsBox.Name = "itemsBox";
			this.itemsBox.Size = new System.Drawing.Size(100, 20);
			this.portLabel.Location = new System.Drawing.Point(8, 92);
			this.portLabel.Name = "portLabel";
			this.portLabel.Size = new System.Drawing.Size(100, 20);
			this.portLabel.Text = "Port";
			this.portBox.Location = new System.Drawing.Point(112, 90);
			this.portBox.Minimum = 1;
			this.portBox.Maximum = 65535;
			this.portBox.Name = "portBox";
			this.portBox.Size = new System.Drawing.Size(100, 20);
			this.dataSourceBox.Location = new System.Drawing.Point(8, 120);
			this.dataSourceBox.Name = "dataSourceBox";
			this.dataSourceBox.Size = new System.Drawing.Size(296, 20);
			this.openButton.Location = new System.Drawing.Point(312, 118);
			this.openButton.Name = "openButton";
			this.openButton.Size = new System.Drawing.Size(72, 23);
			this.openButton.Text = "Open";
			this.statusLabel.Location = new System.Drawing.Point(8, 148);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(376, 40);
			this.ClientSize = new System.Drawing.Size(392, 196);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.addressLabel, this.sortLabel, this.sortBox, this.itemsLabel, this.itemsBox,
				this.portLabel, this.portBox, this.dataSourceBox, this.openButton, this.statusLabel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.Text = "NORTETIX";
			this.ResumeLayout(false);
		}
		#endregion

		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}

		/// <summary>
		/// A database that can't be opened is shown in the window; pages then close their
		/// connection until another database is chosen.
		/// </summary>
		private void openDatabase()
		{
			if (dataAccess != null)
				dataAccess.Dispose();
			// The field is cleared before the new open, so a failed open leaves null rather than a
			// disposed DataAccess, and Response then returns false for every request.
			dataAccess = null;
			try
			{
				dataAccess = new DataAccess(settings);
				statusLabel.Text = string.Empty;
			}
			catch (Exception e)
			{
				statusLabel.Text = e.Message;
			}
		}

		private void startListening()
		{
			try
			{
				// IPAddress.Any accepts connections on every interface, not only on the localhost
				// address shown in the label.
				listener = new TcpListener(IPAddress.Any, settings.Port);
				listener.Start();
				addressLabel.Text = "http://localhost:" + settings.Port + "/";
				Thread thread = new Thread(new ParameterizedThreadStart(listen));
				// A background thread does not keep the process alive after the window closes.
				thread.IsBackground = true;
				// The listener object itself is passed, so stopping it during a port change ends
				// only the loop that was accepting on it.
				thread.Start(listener);
			}
			catch (Exception e)
			{
				// With null there is nothing for stopListening to stop, and the address label
				// shows the error instead of an address.
				listener = null;
				addressLabel.Text = e.Message;
			}
		}

		private void stopListening()
		{
			if (listener != null)
				listener.Stop();
			listener = null;
		}

		/// <summary>
		/// Accepts until the listener is stopped, which ends AcceptSocket with an exception.
		/// </summary>
		private void listen(object state)
		{
			TcpListener server = (TcpListener)state;
			try
			{
				while (true)
				{
					Client client = new Client(server.AcceptSocket(), this);
					Thread thread = new Thread(new ParameterizedThreadStart(serve));
					thread.IsBackground = true;
					thread.Start(client);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// A connection that fails ends only itself.
		/// </summary>
		private void serve(object state)
		{
			Client client = (Client)state;
			try
			{
				client.GetMessage();
			}
			catch (Exception)
			{
			}
			finally
			{
				client.Dispose();
			}
		}

		/// <summary>
		/// Called by Client for each request; false closes the connection, as does a request that
		/// could not be parsed or answered.
		/// </summary>
		public bool Response(Request request, Socket handler)
		{
			// A local copy is used because openDatabase on the window's thread can set the field
			// to null between the check and the call.
			DataAccess data = dataAccess;
			if (request == null || data == null)
				return false;
			try
			{
				return data.Response(request, handler);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private void sortBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The combo box is a DropDownList that holds only Sort values, so the cast cannot meet
			// typed text.
			if (dataAccess != null)
				dataAccess.SortBy = (Sort)sortBox.SelectedItem;
			else
				settings.SortBy = (Sort)sortBox.SelectedItem;
		}

		private void itemsBox_ValueChanged(object sender, EventArgs e)
		{
			// The box's range of 1 to 1000 keeps the decimal-to-int cast in range.
			settings.Items = (int)itemsBox.Value;
		}

		private void portBox_ValueChanged(object sender, EventArgs e)
		{
			settings.Port = (int)portBox.Value;
			// Stopping first releases the old port and ends its accept thread, and only then is
			// the new port bound.
			stopListening();
			startListening();
		}

		/// <summary>
		/// The setter takes the whole "Data Source=..." pair.
		/// </summary>
		private void openButton_Click(object sender, EventArgs e)
		{
			settings.DataSource = "Data Source=" + dataSourceBox.Text;
			openDatabase();
		}
	}
}
