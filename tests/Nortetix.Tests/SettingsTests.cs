/*
 * Drives the main window's controls and checks both the config file and the served pages after
 * each change. It also runs the installer's Install, Uninstall and Rollback steps against the
 * config in the Server's folder.
 */
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace VALREREL.NORTETIX.Tests
{
	/// <summary>
	/// The settings changed from the main window, and the installer's clean-up of nortetix.config.
	/// </summary>
	public class SettingsTests
	{
		[Fact]
		public void Settings_FromTheMainWindow()
		{
			using (Server server = new Server())
			{
				Form form = server.Form;
				form.Show();
				string list = "/titlelist.htm?type=s&page=0&sid=1";

				((ComboBox)form.Controls["sortBox"]).SelectedItem = Sort.Title;
				Assert.Contains("<sort>Title</sort>", File.ReadAllText("nortetix.config"));
				// Sorting by title puts 103 before 101 in the subject 1 list.
				Assert.Equal("103 101", JobTests.Ids(server.Get(list)));

				((NumericUpDown)form.Controls["itemsBox"]).Value = 1;
				Assert.Contains("<itemsPage>1</itemsPage>", File.ReadAllText("nortetix.config"));
				Assert.Contains("(&nbsp;1&nbsp;-&nbsp;1/2&nbsp;)", server.Get(list));

				int old = server.Port;
				// A new free port is chosen; afterwards the old port must refuse connections.
				server.Port = Server.FreePort();
				((NumericUpDown)form.Controls["portBox"]).Value = server.Port;
				Assert.Contains("<port>" + server.Port + "</port>", File.ReadAllText("nortetix.config"));
				Assert.Equal("http://localhost:" + server.Port + "/", form.Controls["addressLabel"].Text);
				Assert.Contains("<title>NORTETIX</title>", server.Get("/"));
				Assert.Throws<SocketException>(delegate { new TcpClient("127.0.0.1", old); });

				// A second database differs from the first only in the name of subject 1, so the
				// subject list shows which one is open.
				Server.MakeDatabase("other.dbc");
				Server.Execute("other.dbc", "UPDATE subjects SET subject = @a WHERE subid = 1", "其他");
				form.Controls["dataSourceBox"].Text = "other.dbc";
				((Button)form.Controls["openButton"]).PerformClick();
				// Only the Data Source part changes, and the Provider and Collating Sequence parts
				// are kept.
				Assert.Contains("Collating Sequence=MACHINE;Data Source=other.dbc</connectionString>", File.ReadAllText("nortetix.config"));
				Assert.Contains("<option value=\"1\">其他</option>", server.Get("/subjects.htm"));

				form.Controls["dataSourceBox"].Text = "missing.dbc";
				((Button)form.Controls["openButton"]).PerformClick();
				// A missing file leaves an error in the status label, and pages are then closed
				// unanswered.
				Assert.NotEqual(string.Empty, form.Controls["statusLabel"].Text);
				Assert.Empty(server.Fetch("/"));
			}
		}

		[Fact]
		public void UninstallAndRollback_DeleteTheConfig()
		{
			using (new Server())
			{
				InstallerXML installer = new InstallerXML();
				Hashtable state = new Hashtable();
				installer.Install(state);
				installer.Uninstall(state);
				Assert.False(File.Exists("nortetix.config"));
				// The first Rollback runs with no config present; the second must delete the
				// config rewritten just before it.
				installer.Rollback(state);
				File.WriteAllText("nortetix.config", string.Empty);
				installer.Rollback(state);
				Assert.False(File.Exists("nortetix.config"));
			}
		}
	}
}
