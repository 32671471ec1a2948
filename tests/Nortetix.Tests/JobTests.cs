/*
 * Checks each job of the running program from the outside. Every test builds its own Server, which
 * has a fresh temporary folder, a seeded database, a config on a free port and the main window. It
 * then reads raw replies to GET requests. Replies are decoded in code page 936 and matched as
 * text, and an empty reply means the program closed the connection without answering.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace VALREREL.NORTETIX.Tests
{
	/// <summary>
	/// One test a job, through the running program and a real GET.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Ids of the documents a title list shows, in its order.
		/// </summary>
		public static string Ids(string page)
		{
			// The ids are collected in page order, each followed by a space, and the last space is
			// trimmed: two links to 101 and 102 give "101 102", and a page with no links gives an
			// empty string.
			string ids = string.Empty;
			foreach (Match m in Regex.Matches(page, "<a href=\"contents.htm\\?id=(\\d+)\">"))
				ids += m.Groups[1].Value + " ";
			return ids.Trim();
		}

		[Fact]
		public void Start_WritesDefaultSettingsOpensDatabaseAndListens()
		{
			using (Server server = new Server())
			{
				string config = File.ReadAllText("nortetix.config");
				// The first run writes this default connection string; the escaped "\\" is one
				// backslash in the file.
				Assert.Contains("<connectionString>Provider=VFPOLEDB.1;Collating Sequence=MACHINE;Data Source=DBF\\CCRDB.DBC</connectionString>", config);
				Assert.Contains("<sort>Date</sort>", config);
				Assert.Equal("http://localhost:" + server.Port + "/", server.Form.Controls["addressLabel"].Text);
				Assert.StartsWith("HTTP/1.0 200 OK", server.Get("/"));
			}
		}

		[Fact]
		public void StoredFiles_ServedWithTypeAndLength()
		{
			using (Server server = new Server())
			{
				string cover = server.Get("/");
				Assert.Contains("Content-Type: text/html", cover);
				Assert.Contains("action=\"titlelist.htm\"", cover);
				// Fetch keeps the raw bytes, so the binary body can be measured after the header
				// is found.
				byte[] gif = server.Fetch("/images/1x1.gif");
				string header = Server.Chs.GetString(gif);
				Assert.Contains("Content-Type: image/gif\r\nContent-Length: 43\r\n\r\nGIF89a", header);
				// The bytes from "GIF89a" to the end must equal the 43 given in Content-Length.
				Assert.Equal(43, gif.Length - header.IndexOf("GIF89a"));
				// A Visual FoxPro character field pads the stored name with spaces.
				Server.Execute("DBF/CCRDB.DBC", "INSERT INTO htmls VALUES (@a, 6, @b)", "STYLE.CSS".PadRight(20),
					Server.Chs.GetBytes("a{b:c}"));
				// The lower-case request still finds the upper-case, space-padded stored name, and
				// Content-Length is the six bytes of "a{b:c}".
				Assert.EndsWith("Content-Type: text/css\r\nContent-Length: 6\r\n\r\na{b:c}", server.Get("/style.css"));
				// An unknown name closes the connection; the program goes on.
				Assert.Equal(string.Empty, server.Get("/nothing.htm"));
				Assert.Contains("action=\"titlelist.htm\"", server.Get("/"));
			}
		}

		[Fact]
		public void Trees_AndTheirExpansions()
		{
			using (Server server = new Server())
			{
				// A folder node carries one child whose text names the nodes.xml address, level=1
				// here, that loads its children.
				Assert.Contains("<mytree:TREENODE TEXT=\"中国文件汇编\" TYPE=\"Folder\" NAVIGATEURL=\"contents.htm?id=5\">"
					+ "<mytree:TREENODE TEXT=\"Loading...nodes.xml?id=5&level=1\" />", server.Get("/navigator.htm"));
				// The subject tree expands with level=10000, and the years tree has one node per
				// year in the data with level=20000.
				Assert.Contains("Loading...nodes.xml?id=6&level=10000", server.Get("/tocsubjs.htm"));
				string years = server.Get("/years.htm");
				Assert.Contains("Loading...nodes.xml?id=1985&level=20000", years);
				Assert.Contains("Loading...nodes.xml?id=1986&level=20000", years);
				Assert.EndsWith("</body></html>", years);

				string xml = server.Get("/nodes.xml?id=5&level=0");
				Assert.Contains("Content-Type: text/xml", xml);
				Assert.Contains("<TREENODE TEXT=\"外交政策声明\" TYPE=\"File\" NAVIGATEURL=\"contents.htm?id=102\" />", xml);
				// Level 1 under collection 5 gives year nodes that link to type=y lists; inside
				// XML each & is written as &amp;.
				Assert.Contains("NAVIGATEURL=\"titlelist.htm?type=y&amp;page=0&amp;pid=5&amp;year=1986\"", server.Get("/nodes.xml?id=5&level=1"));
				Assert.Contains("<TREENODE TEXT=\"经济\" TYPE=\"File\" NAVIGATEURL=\"titlelist.htm?type=t&amp;page=0&amp;pid=5&amp;sid=1\" />",
					server.Get("/nodes.xml?id=5&level=10000"));
				// A year node's child expands at level 20001 and carries the year as yid.
				Assert.Contains("<TREENODE TEXT=\"Loading...nodes.xml?yid=1985&amp;id=7&amp;level=20001\" />",
					server.Get("/nodes.xml?id=1985&level=20000"));
				Assert.Contains("NAVIGATEURL=\"titlelist.htm?type=d&amp;page=0&amp;yid=1985&amp;mid=3&amp;did=12\"",
					server.Get("/nodes.xml?yid=1985&id=3&level=20001"));
				// A level or id that is not a number gets no reply at all.
				Assert.Equal(string.Empty, server.Get("/nodes.xml?id=5&level=x"));
				Assert.Equal(string.Empty, server.Get("/nodes.xml?id=x&level=0"));
			}
		}

		[Fact]
		public void Contents_ChineseTextWithLineStyles()
		{
			using (Server server = new Server())
			{
				string page = server.Get("/contents.htm?id=101");
				// The opening block up to the blank line is one contents paragraph with <br> after
				// each line; after it, one leading space gives titleB, two give titleN and four
				// give contents.
				Assert.Contains("<body><p class=\"contents\">经济改革决定<br>1985年3月12日<br></p><br>"
					+ "<p class=\"titleB\">决定全文</p><p class=\"titleN\">中央委员会</p><p class=\"contents\">第一条 总则。</p>"
					+ "<div id=\"back\">", page);
				Assert.Equal(string.Empty, server.Get("/contents.htm?id=x"));
			}
		}

		[Fact]
		public void TitleLists_OfEachType()
		{
			using (Server server = new Server())
			{
				// Document 103 is left out because its year is 1986, not 1985.
				Assert.Equal("101 102", Ids(server.Get("/titlelist.htm?type=y&page=0&pid=5&year=1985")));
				Assert.Equal("101 103", Ids(server.Get("/titlelist.htm?type=s&page=0&sid=1")));
				Assert.Equal("102", Ids(server.Get("/titlelist.htm?type=t&page=0&pid=5&sid=2")));
				Assert.Equal("102", Ids(server.Get("/titlelist.htm?type=i&page=0&iid=2")));
				Assert.Equal("101", Ids(server.Get("/titlelist.htm?type=d&page=0&yid=1985&mid=3")));
				// mid=7 and did=1 select 102, dated 1985-07-01; did=2 on the next line matches
				// nothing.
				Assert.Equal("102", Ids(server.Get("/titlelist.htm?type=d&page=0&yid=1985&mid=7&did=1")));
				Assert.Contains("<title>No hit</title>", server.Get("/titlelist.htm?type=d&page=0&yid=1985&mid=7&did=2"));
			}
		}

		[Fact]
		public void TitleLists_PagedFromTheCache()
		{
			// One item a page, so the two 1985 documents fill two pages.
			using (Server server = new Server(1))
			{
				string first = server.Get("/titlelist.htm?type=y&page=0&pid=5&year=1985");
				Assert.Equal("101", Ids(first));
				// The current page is bold and unlinked; links count pages from 1.
				Assert.Contains("[<b>1</b>]&nbsp;&nbsp;<a href=\"titlelist.htm?type=y&pid=5&year=1985&page=2\">2</a>", first);
				// A document added now is not seen until a fresh list (page=0).
				Server.Insert("DBF/CCRDB.DBC", 104, 5, "新增", 1985, 12, 1, "");
				// page=2 reads the list kept from page=0, so it still counts 2 documents even
				// though 104 now exists.
				string second = server.Get("/titlelist.htm?type=y&pid=5&year=1985&page=2");
				Assert.Equal("102", Ids(second));
				Assert.Contains("(&nbsp;2&nbsp;-&nbsp;2/2&nbsp;)", second);
				// page=0 builds the list again and now counts 3; the bar reads (first -
				// last/total).
				Assert.Contains("(&nbsp;1&nbsp;-&nbsp;1/3&nbsp;)", server.Get("/titlelist.htm?type=y&page=0&pid=5&year=1985"));
			}
		}

		[Fact]
		public void KeywordSearch_TitlesFullTextAndAuthors()
		{
			using (Server server = new Server())
			{
				// T1 to T4 are the four search fields; Gbk percent-encodes them as the gb2312 form
				// would.
				string search = "/titlelist.htm?type=k&page=0&T1={0}&T2={1}&T3={2}&T4={3}";
				Assert.Equal("101", Ids(server.Get(string.Format(search, Server.Gbk("经济"), "", "", ""))));
				Assert.Equal("101", Ids(server.Get(string.Format(search, Server.Gbk("改革"), Server.Gbk("决定"), "", ""))));
				// 和平 occurs only in the text of 102, so it is found only with C1=ON; without it,
				// the last line gets No hit.
				Assert.Equal("102", Ids(server.Get(string.Format(search, Server.Gbk("和平"), "", "", "") + "&C1=ON")));
				Assert.Equal("102", Ids(server.Get(string.Format(search, "", "", "", Server.Gbk("李")))));
				Assert.Equal("101", Ids(server.Get(string.Format(search, "", "", Server.Gbk("张三"), ""))));
				// "+" decodes to a space, so no keyword is left and the program answers No keyword
				// rather than No hit.
				Assert.Contains("<title>No keyword</title>", server.Get(string.Format(search, "", "+", "", "")));
				Assert.Contains("<title>No hit</title>", server.Get(string.Format(search, Server.Gbk("和平"), "", "", "")));
			}
		}

		[Fact]
		public void PickLists_SubjectsAndIssuers()
		{
			using (Server server = new Server())
			{
				// The options come out 外交 before 经济, so they are not in subject id order.
				Assert.Contains("<select name=\"sid\" size=\"20\"><option value=\"2\">外交</option><option value=\"1\">经济</option></select></form>",
					server.Get("/subjects.htm"));
				Assert.Contains("<select name=\"iid\" size=\"20\"><option value=\"1\">国务院</option><option value=\"2\">外交部</option></select></form>",
					server.Get("/issuers.htm"));
			}
		}
	}
}
