/*
 * Pins down the detailed rules behind the jobs, each test with its own Server: the page bar over
 * many pages, how the search fields combine, how leading spaces choose a paragraph style, and how
 * loosely a request line may be written. Each check reads the raw reply text, using the same Ids
 * helper as the job tests.
 */
using Xunit;

namespace VALREREL.NORTETIX.Tests
{
	/// <summary>
	/// The rules that the jobs rest on: the page bar, the keyword conditions, the content line
	/// styles and request parsing.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void PageBar_TenPagesABarWithPreviousAndNext()
		{
			// Two items a page and 25 documents, 201 to 225, give 13 pages.
			using (Server server = new Server(2))
			{
				for (int i = 1; i <= 25; i++)
					Server.Insert("DBF/CCRDB.DBC", 200 + i, 7, "T" + i.ToString("00"), 1990, 1, 1, "");
				string link = "<a href=\"titlelist.htm?type=y&pid=7&year=1990&page=";

				string first = server.Get("/titlelist.htm?type=y&page=0&pid=7&year=1990");
				Assert.Equal("201 202", JobTests.Ids(first));
				Assert.Contains("(&nbsp;1&nbsp;-&nbsp;2/25&nbsp;)", first);
				Assert.Contains("[<b>1</b>]&nbsp;&nbsp;" + link + "2\">2</a>", first);
				// The bar shows ten page numbers, 1 to 10, and ">>" leads to page 11, the first
				// page of the next ten.
				Assert.Contains(link + "10\">10</a>&nbsp;&nbsp;" + link + "11\">&gt;&gt;</a>", first);
				Assert.Contains(link + "2\"><img border=\"0\" src=\"next.gif\"", first);
				Assert.DoesNotContain("prev.gif", first);
				Assert.DoesNotContain("&lt;&lt;", first);

				// Page 13 holds only 225; its bar shows 11 to 13, with "<<" back to page 10 and no
				// next arrow.
				string last = server.Get("/titlelist.htm?type=y&pid=7&year=1990&page=13");
				Assert.Equal("225", JobTests.Ids(last));
				Assert.Contains("(&nbsp;25&nbsp;-&nbsp;25/25&nbsp;)", last);
				Assert.Contains(link + "12\"><img border=\"0\" src=\"prev.gif\"", last);
				Assert.Contains(link + "10\">&lt;&lt;</a>&nbsp;&nbsp;" + link + "11\">11</a>", last);
				Assert.Contains("[<b>13</b>]", last);
				Assert.DoesNotContain("next.gif", last);

				// A page past the end falls back to page 1.
				Assert.Equal("201 202", JobTests.Ids(server.Get("/titlelist.htm?type=y&pid=7&year=1990&page=99")));
			}
		}

		[Fact]
		public void KeywordConditions_TermsAndAuthorsAreAndedFullTextWidensTitles()
		{
			using (Server server = new Server())
			{
				string search = "/titlelist.htm?type=k&page=0&T1={0}&T2={1}&T3={2}&T4=";
				// The terms in T1 and T2 must both match: no title has both 经济 and 外交.
				Assert.Contains("<title>No hit</title>", server.Get(string.Format(search, Server.Gbk("经济"), Server.Gbk("外交"), "")));
				// With C1=ON, 和平 finds 102, but the author part 张 belongs to 101, and both must
				// hold.
				Assert.Contains("<title>No hit</title>", server.Get(string.Format(search, Server.Gbk("和平"), "", Server.Gbk("张")) + "&C1=ON"));
				Assert.Equal("102", JobTests.Ids(server.Get(string.Format(search, Server.Gbk("和平"), "", Server.Gbk("李")) + "&C1=ON")));
				// Quotes around a term are dropped, and a term made of a lone quote leaves no
				// keyword.
				Assert.Equal("101", JobTests.Ids(server.Get(string.Format(search, Server.Gbk("\"经济\""), "", ""))));
				Assert.Contains("<title>No keyword</title>", server.Get(string.Format(search, Server.Gbk("\""), "", "")));
			}
		}

		[Fact]
		public void ContentLineStyles_BySpacesAndTheOpeningBlock()
		{
			using (Server server = new Server())
			{
				// Ten plain lines open the text, then lines indented by 10, 3, 7, 8, 9, 5 and 10
				// spaces, with a blank line after the 3-space one.
				Server.Insert("DBF/CCRDB.DBC", 300, 5, "样式", 1990, 1, 1,
					"0\n1\n2\n3\n4\n5\n6\n7\n8\n9\n          签名一\n          签名二\n   三格\n\n       七格\n"
					+ "        八格\n         九格\n     五格\n          末尾\n");
				string table = "<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse: collapse\" "
					+ "bordercolor=\"#111111\" width=\"100%\"><tr><td width=\"100%\" nowrap>&nbsp;</td><td nowrap class=\"inscriberR\">";
				// Consecutive 10-space lines join into one right-aligned inscriberR table. 3
				// spaces give contents, 7 titles, 8 headingB, 9 headingN and 5 contents_C, and the
				// blank line becomes <br>.
				Assert.Contains("<p class=\"contents\">0<br>1<br>2<br>3<br>4<br>5<br>6<br>7<br>8<br>9<br></p><br>"
					+ table + "签名一<br>签名二</td></tr></table><p class=\"contents\">三格</p><br>"
					+ "<p class=\"titles\">七格</p><p class=\"headingB\">八格</p><p class=\"headingN\">九格</p>"
					+ "<p class=\"contents_C\">五格</p>" + table + "末尾</td></tr></table><div id=\"back\">",
					server.Get("/contents.htm?id=300"));
			}
		}

		[Fact]
		public void RequestParsing_NamesDirectoriesAndMalformedLines()
		{
			using (Server server = new Server())
			{
				// Directories in the path are ignored and the page name matches in any case.
				Assert.Contains("<title>NORTETIX</title>", server.Get("/any/folder/Cover.Htm"));
				Assert.Contains("经济改革决定", server.Get("/docs/CONTENTS.HTM?x&id=101"));
				// A slash inside the query does not make the target a directory path.
				Assert.Contains("经济改革决定", server.Get("/contents.htm?id=101&x=a/b"));
				Assert.True((Request)null == null);
				Assert.True(new Request() != null);
				// A request line with no target gets no reply, and the next request is served as
				// usual.
				Assert.Empty(server.Send("GET\r\n\r\n"));
				Assert.Contains("<title>NORTETIX</title>", server.Get("/"));
			}
		}
	}
}
