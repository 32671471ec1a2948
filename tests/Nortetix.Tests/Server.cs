using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Mono.Data.Sqlite;
using VALREREL.NORTETIX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALREREL.NORTETIX.Tests
{
	/// <summary>
	/// The program as its users start it, in a folder of its own: DBF/CCRDB.DBC made from
	/// stubs/ccrdb.sql with a few documents, nortetix.config on a free port, and the main window.
	/// </summary>
	public class Server : IDisposable
	{
		public static readonly Encoding Chs = Encoding.GetEncoding(936);
		public MainForm Form;
		public int Port;
		private string folder, previous;

		public Server() : this(28) { }

		public Server(int items)
		{
			previous = Environment.CurrentDirectory;
			folder = Path.Combine(Path.GetTempPath(), "nortetix-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(folder, "DBF"));
			Environment.CurrentDirectory = folder;
			MakeDatabase("DBF/CCRDB.DBC");
			Settings settings = new Settings();
			settings.retrieveSettings();
			settings.Port = Port = FreePort();
			settings.Items = items;
			Form = new MainForm();
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Collections 5 and 6 under parent 2; documents 101-103 in collection 5; subjects,
		/// issuers and authors linked to them.
		/// </summary>
		public static void MakeDatabase(string file)
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "stubs/ccrdb.sql")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			Execute(file, File.ReadAllText(Path.Combine(dir, "stubs/ccrdb.sql")));
			Insert(file, 5, 2, "中国文件汇编", 0, 0, 0, "");
			Insert(file, 6, 2, "法规集", 0, 0, 0, "");
			Insert(file, 101, 5, "经济改革决定", 1985, 3, 12,
				"经济改革决定\n1985年3月12日\n\n 决定全文\n  中央委员会\n    第一条 总则。\n");
			Insert(file, 102, 5, "外交政策声明", 1985, 7, 1, "外交政策声明\n\n    和平共处。\n");
			Insert(file, 103, 5, "农业报告", 1986, 0, 0, "农业报告\n\n    内容。\n");
			Execute(file, "INSERT INTO subjects VALUES (1, @a); INSERT INTO subjects VALUES (2, @b);"
				+ "INSERT INTO sub2doc VALUES (1, 101); INSERT INTO sub2doc VALUES (1, 103);"
				+ "INSERT INTO sub2doc VALUES (2, 102);", "经济", "外交");
			Execute(file, "INSERT INTO issuers VALUES (1, @a); INSERT INTO issuers VALUES (2, @b);"
				+ "INSERT INTO iss2doc VALUES (1, 101); INSERT INTO iss2doc VALUES (2, 102);", "国务院", "外交部");
			Execute(file, "INSERT INTO authors VALUES (1, @a); INSERT INTO authors VALUES (2, @b);"
				+ "INSERT INTO auth2doc VALUES (1, 101); INSERT INTO auth2doc VALUES (2, 102);", "张三", "李四");
		}

		public static void Insert(string file, int docid, int parentid, string title, int year, int month, int day,
			string contents)
		{
			Execute(file, "INSERT INTO mainfile VALUES (@a, @b, @c, @d, @e, @f, @g)",
				docid, parentid, title, year, month, day, contents);
		}

		/// <summary>
		/// Values go in as @a, @b, ... in their order.
		/// </summary>
		public static void Execute(string file, string sql, params object[] values)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
			{
				connection.Open();
				SqliteCommand command = new SqliteCommand(sql, connection);
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@" + (char)('a' + i), values[i]);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The whole reply to one GET, header and body; empty when the program closed the
		/// connection without answering.
		/// </summary>
		public byte[] Fetch(string target)
		{
			return Send("GET " + target + " HTTP/1.1\r\nHost: localhost\r\n\r\n");
		}

		public byte[] Send(string request)
		{
			using (TcpClient tcp = new TcpClient("127.0.0.1", Port))
			{
				NetworkStream stream = tcp.GetStream();
				byte[] bytes = Encoding.ASCII.GetBytes(request);
				stream.Write(bytes, 0, bytes.Length);
				MemoryStream reply = new MemoryStream();
				stream.CopyTo(reply);
				return reply.ToArray();
			}
		}

		public string Get(string target)
		{
			return Chs.GetString(Fetch(target));
		}

		/// <summary>
		/// Percent-encodes in code page 936, as the search form of a gb2312 page sends it.
		/// </summary>
		public static string Gbk(string text)
		{
			return HttpUtility.UrlEncode(text, Chs);
		}

		public void Dispose()
		{
			Form.Dispose();
			Environment.CurrentDirectory = previous;
			Directory.Delete(folder, true);
		}
	}
}
