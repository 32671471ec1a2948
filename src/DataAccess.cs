/*
 * Serves a document archive over raw sockets. Response picks a page builder from the requested
 * file name. The builder runs OLE DB queries against the ccrdb tables and writes an HTML or XML
 * body into a MemoryStream. It then returns a matching HTTP/1.0 header from makeHeader, which
 * Response sends before the body. Fixed page fragments come from the Htmls table through
 * getFileHead, and tree pages emit placeholder nodes whose nodes.xml query makeSubToc answers one
 * level at a time. One open connection, the cached title-list DataSet and the last title-list
 * request are shared by every call, so Response holds a lock for the whole request.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Net.Sockets;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Web;

namespace VALREREL.NORTETIX
{
	public class DataAccess : IDisposable
	{
		/// <summary>
		/// Opened in the constructor and kept open for the object's lifetime; Response closes and
		/// reopens it after two idle minutes.
		/// </summary>
		private OleDbConnection connection;
		/// <summary>
		/// ORDER BY suffix appended to every title-list query except the keyword search, which adds
		/// it before re-encoding; set only through the SortBy property.
		/// </summary>
		private string	sortBy;
		private Settings settings;
		/// <summary>
		/// chs is the code page 936 encoding used for all output and for re-reading database text;
		/// defEn is the system default encoding the provider uses when it turns column bytes into
		/// strings.
		/// </summary>
		private Encoding chs, defEn;
		/// <summary>
		/// Last title-list request whose rows are held in result; an equal follow-up request reuses
		/// those rows instead of querying again.
		/// </summary>
		private Request preRequest;
		private DataSet result;
		/// <summary>
		/// Environment.TickCount of the last request, compared in Response to decide whether the
		/// connection has sat idle too long.
		/// </summary>
		private int connIdleTime;

		/// <summary>
		/// Opens the connection at once, so a bad connection string fails here rather than on the
		/// first request. Setting SortBy copies the configured order back into settings and builds
		/// the ORDER BY suffix.
		/// </summary>
		public DataAccess(Settings settings)
		{
			this.settings = settings;
			connection = new OleDbConnection(settings.ConnectionString);
			connection.Open();
			connIdleTime = Environment.TickCount;
			result = new DataSet();
			preRequest = new Request();
			SortBy = settings.SortBy;

			chs = Encoding.GetEncoding(936);
			defEn = Encoding.Default;
		}

		~DataAccess()
		{
			Dispose();
		}

		/// <summary>
		/// Suppresses finalization first so the finalizer, which also calls this method, does not
		/// run again after an explicit Dispose.
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
			if( connection.State != ConnectionState.Closed )
				connection.Close();
		}

		/// <summary>
		/// Write-only property: it stores the choice in the shared settings and precomputes the SQL
		/// suffix. Date order sorts by year, month and day, then by title to break ties; any value
		/// other than Date falls back to title order.
		/// </summary>
		public Sort SortBy
		{
			set
			{
				settings.SortBy = value;
				switch ( settings.SortBy ) 
				{
					case Sort.Title :
						sortBy = " ORDER BY Mainfile.title";
						break;
					case Sort.Date : 
						sortBy = " ORDER BY Mainfile.year, Mainfile.month, Mainfile.day, Mainfile.title";
						break;
					default :
						sortBy = " ORDER BY Mainfile.title";
						break;
				}
			}
		}

		/// <summary>
		/// Builds the year tree page: the TOC.HTM fragment, one folder node per distinct year
		/// before 1990, then the closing tree tag and the hidden print/refresh popup menu. Each
		/// year folder holds a placeholder child whose text carries a nodes.xml query with
		/// level=20000, which makeSubToc raises to 20001 to list that year's months.
		/// </summary>
		private string makeYearToc(Request request, MemoryStream ms)
		{
			OleDbDataReader oleReader = null;
			byte[] msbin;
			string cmdString = "SELECT DISTINCT Mainfile.year FROM ccrdb!mainfile "
				+ "WHERE Mainfile.year < 1990 ORDER BY Mainfile.year";

			try 
			{
				getFileHead(ms, "TOC.HTM");
				OleDbCommand command = new OleDbCommand(cmdString, connection);
				oleReader = command.ExecuteReader();
				string tocString = string.Empty;
				string year = string.Empty;
				while (oleReader.Read()) 
				{
					// Year comes back as a decimal; F0 drops the fraction, so 1985.0 becomes
					// "1985".
					year = string.Format("{0:F0}", oleReader.GetDecimal(0));
					tocString += "<mytree:TREENODE TEXT=\"" + year + "\" TYPE=\"Folder\" NAVIGATEURL=\"blank.htm\">" +
						"<mytree:TREENODE TEXT=\"Loading...nodes.xml?id=" + year + 
						"&level=20000\" /></mytree:TREENODE>";
				}
				oleReader.Close();
				// The TOC.HTM fragment is expected to leave the tree element open, since only its
				// closing tag is written here.
				msbin = chs.GetBytes(tocString + "</mytree:TREEVIEW>");
				ms.Write(msbin, 0, msbin.Length);
				msbin = chs.GetBytes("<div ID=\"oContextHTML\" STYLE=\"display:none;\">" + 
					" <div onclick=\"parent.print();parent.oPopup.hide()\" " +
					"onmouseover=\"this.style.background='gold';\" " +
					"onmouseout=\"this.style.background='#e4e4e4';\" " +
					"style=\"border:1px solid black; font-family: 宋体; font-size: 9pt; " +
					"height:12pt; justify;text-indent: 9pt;background:#e4e4e4; " +
					"padding:4px; cursor:hand\">打印...</div>");
				ms.Write(msbin, 0, msbin.Length);
				msbin = chs.GetBytes("<div onmouseover=\"this.style.background='gold'\" onmouseout=\"this.style.background='#e4e4e4'\" " +
					"onclick=\"parent.location.reload();parent.oPopup.hide()\" " +
					"STYLE=\"border-left:1px solid black; border-right:1px solid black; " +
					"border-bottom:1px solid black; font-family: 宋体; font-size: 9pt; " +
					"height:12pt; justify;text-indent: 9pt;background:#e4e4e4;" +
					"padding:4px; cursor:hand; border-top:0px solid black\">刷新</div></div></body></html>");
				ms.Write(msbin, 0, msbin.Length);

				// 组织 header 
				return makeHeader(request.MimeType, ms.Length, request.KeepAlive);
			} 
			catch (Exception e) 
			{ 
				throw e;
			}
			finally 
			{
				if (oleReader != null)
					oleReader.Close();
			}
		}

		/// <summary>
		/// Same page shape as makeToc, but every child of document 2 with docid above 4 becomes a
		/// folder whose placeholder asks for level=10000. makeSubToc turns that into 10001 and
		/// lists the subjects attached to that folder's documents.
		/// </summary>
		private string makeTocSub(Request request, MemoryStream ms)
		{
			OleDbDataReader oleReader = null;
			byte[] msbin;
			string cmdString = "SELECT Mainfile.docid, Mainfile.title FROM "
				+ "ccrdb!mainfile WHERE Mainfile.parentid = 2 AND "
				+ "Mainfile.docid > 4 ORDER BY Mainfile.docid";

			try 
			{
				getFileHead(ms, "TOC.HTM");
				OleDbCommand command = new OleDbCommand(cmdString, connection);
				oleReader = command.ExecuteReader();
				string tocString = string.Empty;
				string id = string.Empty;
				string title = string.Empty;
				while (oleReader.Read()) 
				{
					id = oleReader.GetInt32(0).ToString();
					// The provider decodes the column with the default encoding; getting those
					// bytes back and decoding them as code page 936 recovers the stored Chinese
					// text.
					title = chs.GetString(defEn.GetBytes(oleReader.GetString(1).Trim()));
						tocString += "<mytree:TREENODE TEXT=\"" + title + "\" " +
							"TYPE=\"Folder\" NAVIGATEURL=\"contents.htm?id=" + id + "\">" +
							"<mytree:TREENODE TEXT=\"Loading...nodes.xml?id=" + id + 
							"&level=10000\" /></mytree:TREENODE>";
				}
				oleReader.Close();
				msbin = chs.GetBytes(tocString + "</mytree:TREEVIEW>");
				ms.Write(msbin, 0, msbin.Length);
				msbin = chs.GetBytes("<div ID=\"oContextHTML\" STYLE=\"display:none;\">" + 
					" <div onclick=\"parent.print();parent.oPopup.hide()\" " +
					"onmouseover=\"this.style.background='gold';\" " +
					"onmouseout=\"this.style.background='#e4e4e4';\" " +
					"style=\"border:1px solid black; font-family: 宋体; font-size: 9pt; " +
					"height:12pt; justify;text-indent: 9pt;background:#e4e4e4; " +
					"padding:4px; cursor:hand\">打印...</div>");
				ms.Write(msbin, 0, msbin.Length);
				msbin = chs.GetBytes("<div onmouseover=\"this.style.background='gold'\" onmouseout=\"this.style.background='#e4e4e4'\" " +
					"onclick=\"parent.location.reload();parent.oPopup.hide()\" " +
					"STYLE=\"border-left:1px solid black; border-right:1px solid black; " +
					"border-bottom:1px solid black; font-family: 宋体; font-size: 9pt; " +
					"height:12pt; justify;text-indent: 9pt;background:#e4e4e4;" +
					"padding:4px; cursor:hand; border-top:0px solid black\">刷新</div></div></body></html>");
				ms.Write(msbin, 0, msbin.Length);

				// 组织 header 
				return makeHeader(request.MimeType, ms.Length, request.KeepAlive);
			} 
			catch (Exception e) 
			{ 
				throw e;
			}
			finally 
			{
				if (oleReader != null)
					oleReader.Close();
			}
		}

		/// <summary>
		/// Appends the stored Htmls.contents bytes for fileName to ms, in 1024-byte chunks. A chunk
		/// shorter than the buffer marks the end. For example, 2500 bytes are read as 1024, 1024
		/// and 452. A length that is an exact multiple of 1024 ends with a zero-byte read, which
		/// writes nothing. Callers rely on this being the first write to ms, since it supplies the
		/// page head.
		/// </summary>
		private void getFileHead(System.IO.MemoryStream ms, string fileName)
		{
			string cmdString = "SELECT Htmls.contents FROM ccrdb!htmls WHERE "
				+ "ALLTRIM(Htmls.filename) == \"" + fileName + "\"";
			OleDbDataReader oleReader = null;	// 用于获得文件头
			OleDbCommand command = new OleDbCommand(cmdString, connection);

			int bufferSize = 1024;
			byte[] outByte = new byte[bufferSize];
			long startIndex = 0;

			try 
			{	
				// SequentialAccess streams the blob through GetBytes instead of loading the whole
				// value into memory.
				oleReader  = command.ExecuteReader(CommandBehavior.SequentialAccess);
				oleReader.Read();
				long retval = oleReader.GetBytes(0, startIndex, outByte, 0, bufferSize);
				while (retval == bufferSize)
				{
					ms.Write(outByte, 0, bufferSize);
					startIndex += bufferSize;
					retval = oleReader.GetBytes(0, startIndex, outByte, 0, bufferSize);
				}
				// Writes the last, partial chunk; retval is at most 1024, so the cast cannot
				// overflow.
				ms.Write(outByte, 0, (int)retval);
			} 
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				if (oleReader != null)
					oleReader.Close();
			}
		}

		/// <summary>
		/// Builds the main navigator tree: TOC.HTM head, then one node per child of document 2 with
		/// docid above 4, then the closing tree tag and the popup menu. Folder nodes carry a
		/// level=1 placeholder, which makeSubToc raises to level 2 to list the years under that
		/// folder.
		/// </summary>
		private string makeToc(Request request, MemoryStream ms)
		{
			OleDbDataReader oleReader = null;
			byte[] msbin;
			string cmdString = "SELECT Mainfile.docid, Mainfile.title, .T. AS isParent FROM "
				+ "ccrdb!mainfile WHERE Mainfile.parentid = 2 AND "
				+ "Mainfile.docid > 4 ORDER BY Mainfile.docid";

			try 
			{
				getFileHead(ms, "TOC.HTM");
				OleDbCommand command = new OleDbCommand(cmdString, connection);
				oleReader = command.ExecuteReader();
				string tocString = string.Empty;
				string id = string.Empty;
				string title = string.Empty;
				while (oleReader.Read()) 
				{
					id = oleReader.GetInt32(0).ToString();
					title = chs.GetString(defEn.GetBytes(oleReader.GetString(1).Trim()));

					// 当当前title 是目录而不是文件时
					if (oleReader.GetBoolean(2)) 
					{
						tocString += "<mytree:TREENODE TEXT=\"" + title + "\" " +
							"TYPE=\"Folder\" NAVIGATEURL=\"contents.htm?id=" + id + "\">" +
							"<mytree:TREENODE TEXT=\"Loading...nodes.xml?id=" + id + 
							"&level=1\" /></mytree:TREENODE>";
					}
					// 当当前项是文件时
					else
						tocString += "<mytree:TREENODE TEXT=\"" + title + "\" " +
							"TYPE=\"File\" NAVIGATEURL=\"contents.htm?id=" 
							+ id + "\" />";
						
				}
				oleReader.Close();
				msbin = chs.GetBytes(tocString + "</mytree:TREEVIEW>");
				ms.Write(msbin, 0, msbin.Length);
				msbin = chs.GetBytes("<div ID=\"oContextHTML\" STYLE=\"display:none;\">" + 
					" <div onclick=\"parent.print();parent.oPopup.hide()\" " +
					"onmouseover=\"this.style.background='gold';\" " +
					"onmouseout=\"this.style.background='#e4e4e4';\" " +
					"style=\"border:1px solid black; font-family: 宋体; font-size: 9pt; " +
					"height:12pt; justify;text-indent: 9pt;background:#e4e4e4; " +
					"padding:4px; cursor:hand\">打印...</div>");
				ms.Write(msbin, 0, msbin.Length);
				msbin = chs.GetBytes("<div onmouseover=\"this.style.background='gold'\" onmouseout=\"this.style.background='#e4e4e4'\" " +
					"onclick=\"parent.location.reload();parent.oPopup.hide()\" " +
					"STYLE=\"border-left:1px solid black; border-right:1px solid black; " +
					"border-bottom:1px solid black; font-family: 宋体; font-size: 9pt; " +
					"height:12pt; justify;text-indent: 9pt;background:#e4e4e4;" +
					"padding:4px; cursor:hand; border-top:0px solid black\">刷新</div></div></body></html>");
				ms.Write(msbin, 0, msbin.Length);

				// 组织 header 
				return makeHeader(request.MimeType, ms.Length, request.KeepAlive);
			} 
			catch (Exception e) 
			{ 
				throw e;
			}
			finally 
			{
				if (oleReader != null)
					oleReader.Close();
			}
		}

		/// <summary>
		/// Answers a nodes.xml request with one level of tree nodes as code page 936 XML. The
		/// incoming level is raised by one and selects the query. 0 gives case 1 (child documents),
		/// 1 gives case 2 (years under a parent), 10000 gives 10001 (subjects), 20000 gives 20001
		/// (months of a year) and 20001 gives 20002 (days of a month). Each folder's placeholder
		/// child repeats the raised level, so expanding it moves one step deeper.
		/// </summary>
		private string makeSubToc(Request request, MemoryStream ms)
		{
			MemoryStream stream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(stream, 
				Encoding.GetEncoding(936));

			writer.Formatting = Formatting.Indented;
			writer.Indentation = 4;
			writer.WriteStartDocument(true);
			// A missing or non-numeric level makes int.Parse throw before any query runs.
			int level = int.Parse(request["level"]) + 1;
			string cmdString = string.Empty;
			string url = string.Empty;
			string treenode_url = string.Empty;
			// Placeholder text for folder children; {0} becomes the row id and {1} the
			// already-raised level.
			string node_blank_level = "Loading...nodes.xml?id={0}&level={1}";

			// 根据 level 的不同获得不同的 SQL 语句
			switch(level)
			{
				case 1:	// 年
					cmdString = "SELECT DISTINCT Mainfile.docid, Mainfile.title, "
						+ "NOT isnull( Mainfile_a.parentid) AS isParent "
						+ "FROM  ccrdb!mainfile LEFT OUTER JOIN "
						+ "ccrdb!mainfile Mainfile_a ON  "
						+ "Mainfile.docid = Mainfile_a.parentid "
						+ "WHERE Mainfile.parentid = " + sqlNumber(request["id"]) + 
						" ORDER BY Mainfile.docid";
					// Only cases 1 and 20001 set treenode_url, so only their folder nodes are
					// clickable as well as expandable.
					url = "contents.htm?id=";
					treenode_url = url;
					break;
				case 2:	// 月
					cmdString = "SELECT DISTINCT Mainfile.year AS id, "
						+ "ALLTRIM(STR(Mainfile.year)) AS year, "
						+ ".F. AS isParent FROM ccrdb!mainfile WHERE "
						+ "Mainfile.parentid = " + sqlNumber(request["id"]) + 
						" ORDER BY Mainfile.year";
					url = "titlelist.htm?type=y&page=0&pid=" + 
						request["id"] + "&year=";
					break;
				case 10001:	// 类别下级
					cmdString = "SELECT DISTINCT Subjects.subid, "
						+ "Subjects.subject, .F. AS isParent "
						+ "FROM  ccrdb!mainfile INNER JOIN "
						+ "ccrdb!sub2doc INNER JOIN "
						+ "ccrdb!subjects ON  "
						+ "Subjects.subid = Sub2doc.subid ON  "
						+ "Mainfile.docid = Sub2doc.docid "
						+ "WHERE Mainfile.parentid = "
						+ sqlNumber(request["id"]) + " ORDER BY Subjects.subject";
					url = "titlelist.htm?type=t&page=0&pid=" + 
						request["id"] + "&sid=";
					break;
				case 20001: // 年下级
					cmdString = "SELECT DISTINCT Mainfile.month AS id, "
						+ "ALLTRIM(STR(Mainfile.month)) AS month, "
						+ "IIF(Mainfile.month = 0, .F., .T.) AS isParent " 
						+ "FROM ccrdb!mainfile WHERE Mainfile.year = "
						+ sqlNumber(request["id"]) + " ORDER BY Mainfile.month";
					url = "titlelist.htm?type=d&page=0&yid=" + 
						request["id"] + "&mid=";
					treenode_url = url;
					// Day lookups need the year as well as the month, so the year is carried in
					// yid. For example, month 3 of 1985 yields
					// nodes.xml?yid=1985&id=3&level=20001, which case 20002 reads back.
					node_blank_level = "Loading...nodes.xml?yid=" + request["id"]
						+ "&id={0}&level={1}";
					break;
				case 20002:	// 月下级
					cmdString = "SELECT DISTINCT Mainfile.day AS id, "
						+ "ALLTRIM(STR(Mainfile.day)) AS day, "
						+ ".F. AS isParent "
						+ "FROM ccrdb!mainfile WHERE Mainfile.year = "
						+ sqlNumber(request["yid"]) + " AND Mainfile.month = " +
						sqlNumber(request["id"]) + " ORDER BY Mainfile.day";
					url = "titlelist.htm?type=d&page=0&yid=" + request["yid"] + 
						"&mid=" + request["id"] + "&did=";
					break;
			}
			OleDbDataReader oleReader = null;
			try 
			{
				string id = string.Empty;
				OleDbCommand command = new OleDbCommand(cmdString, connection);
				oleReader = command.ExecuteReader();

				// 建立 TREE 节点
				writer.WriteStartElement("TREENODES");
				while (oleReader.Read()) 
				{
					// GetValue is used because the id column is an integer in some cases and a
					// numeric year, month or day in others.
					id = oleReader.GetValue(0).ToString();
					// 建立新的输入项
					writer.WriteStartElement("TREENODE");
					writer.WriteAttributeString("TEXT", chs.GetString(
						defEn.GetBytes(oleReader.GetString(1).Trim())));

					if (oleReader.GetBoolean(2)) 
					{
						writer.WriteAttributeString("TYPE", "Folder");
						if (treenode_url != string.Empty)
							writer.WriteAttributeString("NAVIGATEURL", 
								treenode_url + id);
						writer.WriteStartElement("TREENODE");
						writer.WriteAttributeString("TEXT", string.Format(
							node_blank_level, id, level));
						writer.WriteEndElement();
					}
					else 
					{
						writer.WriteAttributeString("TYPE", "File");
						writer.WriteAttributeString("NAVIGATEURL", 
							url + id);
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.Flush();
				// The whole XML document is copied into ms only after every node is written, so a
				// failure during the read leaves ms untouched.
				stream.WriteTo(ms);

				// The length comes from the XML stream rather than ms; both match only because ms
				// arrives empty.
				return makeHeader(request.MimeType, stream.Length, 
					request.KeepAlive);
			} 
			catch (Exception e) 
			{ 
				throw e;
			}
			finally 
			{
				if (oleReader != null)
					oleReader.Close();
				// Closing the writer also closes the inner stream, which is safe here because its
				// bytes were already copied to ms.
				writer.Close();
			}
		}

		/// <summary>
		/// Serves any other file name straight from the Htmls table. The header is built from the
		/// stored Htmls.length rather than from the bytes written, so the two must agree in the
		/// database. Under SequentialAccess, the columns must be read in order, which is why the
		/// length in column 0 is fetched before the contents in column 1.
		/// </summary>
		private string makeFileData(Request request, MemoryStream ms)
		{
			string cmdString = "SELECT Htmls.length, Htmls.contents "
				+ "FROM ccrdb!htmls WHERE ALLTRIM(Htmls.filename) == \"" 
				+ sqlText(request.FileName) + "\"";
			OleDbDataReader oleReader = null;	// 用于获得文件数据
			try 
			{
				OleDbCommand command = new OleDbCommand(cmdString, connection);
				oleReader  = command.ExecuteReader(CommandBehavior.SequentialAccess);
				oleReader.Read();
				string header = makeHeader(request.MimeType, oleReader.GetInt32(0), 
					request.KeepAlive);
				int bufferSize = 1024;
				byte[] outByte = new byte[bufferSize];
				long startIndex = 0;
				long retval = oleReader.GetBytes(1, startIndex, outByte, 0, bufferSize);
				while (retval == bufferSize)
				{
					ms.Write(outByte, 0, bufferSize);
					startIndex += bufferSize;
					retval = oleReader.GetBytes(1, startIndex, outByte, 0, bufferSize);
				}
				ms.Write(outByte, 0, (int)retval);
				return header;
			} 
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				if (oleReader != null)
					oleReader.Close();
			}
		}

		/// <summary>
		/// Renders one document as HTML. It writes the CONHEAD.HTM head, buffers the
		/// Mainfile.contents blob and reads it line by line as code page 936 text. Opening lines
		/// are copied as plain lines until the header part ends. Later lines are wrapped in
		/// paragraphs whose CSS class follows their count of leading spaces. The page closes with a
		/// back button and the popup menu.
		/// </summary>
		private string makeContents(Request request, MemoryStream ms)
		{
			MemoryStream buffstream = new MemoryStream();
			string cmdString = "SELECT Mainfile.contents FROM ccrdb!mainfile WHERE Mainfile.docid = " + 
				sqlNumber(request["id"]);
			OleDbDataReader oleReader = null;
			StreamReader reader = null;
			bool bContent = false;
			int bufferSize = 1024;
			long startIndex = 0;

			try 
			{	
				getFileHead(ms, "CONHEAD.HTM");

				OleDbCommand command = new OleDbCommand(cmdString, connection);
				oleReader  = command.ExecuteReader(CommandBehavior.SequentialAccess);
				oleReader.Read();

				byte[] buffbin = new byte[bufferSize];
				long retval = oleReader.GetBytes(0, startIndex, buffbin, 0, bufferSize);
				while (retval == bufferSize)
				{
					buffstream.Write(buffbin, 0, bufferSize);
					startIndex += bufferSize;
					retval = oleReader.GetBytes(0, startIndex, buffbin, 0, bufferSize);
				}
				buffstream.Write(buffbin, 0, (int)retval);
				// The buffered blob is rewound so the StreamReader starts from its first byte.
				buffstream.Seek(0, SeekOrigin.Begin);

				// 先处理第一个内容行
				reader = new StreamReader(buffstream, chs);
				string buffString1 = string.Empty;
				string buffString2 = string.Empty;
				string style = string.Empty;
				// Right-aligned table wrapper used to print runs of 10-space lines, which gather
				// in pre, as one block.
				string a_tabheader = "<table border=\"0\" cellpadding=\"0\" "
					+ "cellspacing=\"0\" style=\"border-collapse: collapse\" "
					+ "bordercolor=\"#111111\" width=\"100%\"><tr>"
					+ "<td width=\"100%\" nowrap>&nbsp;</td>"
					+ "<td nowrap class=\"inscriberR\">";
				string a_tabfooter = "</td></tr></table>";
				string pre = string.Empty;
				int line = 0;
				int spaces = 0;
					
				while ((buffString1 = reader.ReadLine()) != null )
				{
					buffString2 = buffString1.Trim();
					if (bContent)
					{
						if (buffString2 != string.Empty)
						{
							// Trim left buffString2 non-empty, so the line holds a non-space
							// character and leadingSpaces stops inside the string.
							spaces = leadingSpaces(buffString1);
							switch (spaces)
							{
								case 0:
									style = "titleR";	// Chin ZH; Roman ENG
									break;
								case 1:
									style = "titleB";	// 文件题目
									break;
								case 2:
									style = "titleN";	// class="inscriberR"
									break;
								case 4:
									style = "contents";	// 左对齐， 小4 说明1, 说明11
									break;
								case 5:
									style = "contents_C";	// 居中对齐， 小4 说明2
									break;
								case 7:
									style = "titles";	// 内容题目
									break;
								case 8:
									style = "headingB";	// 段落标题
									break;
								case 9:
									style = "headingN";	// 头衔
									break;
								// Lines indented by 10 spaces are gathered, not printed. For
								// example, two such lines "A" and "B" become "A<br>B" and appear
								// in one right-aligned table before the next printed line.
								// Continue skips line++, which no longer matters once bContent is
								// set.
								case 10:
									pre += pre == string.Empty ? 
										buffString2 : "<br>" + buffString2;
									continue;
								case 14:
									style = "contents";
									break;
								default:
									style = "contents";
									break;
							}
							buffString2 = "<p class=\"" + style + "\">"+ 
								buffString2 + "</p>";
						}
						else
							buffString2 = "<br>";

						// A pending block goes out ahead of the current line so lines keep their
						// order in the output.
						if (pre != string.Empty)
						{
							buffString2 = a_tabheader + pre + a_tabfooter + 
								buffString2;
							pre = string.Empty;
						}
						buffbin = chs.GetBytes(buffString2);
						ms.Write(buffbin, 0, buffbin.Length);
					}
					else if (line < 9 && line > 0 && buffString2 == string.Empty)
					{
						buffbin = chs.GetBytes("</p><br>");	// 说明1 结束
						ms.Write(buffbin, 0, buffbin.Length);
						bContent = true;
					}
					else if (buffString2 != string.Empty)
					{
						buffbin = chs.GetBytes(buffString2 + "<br>");
						ms.Write(buffbin, 0, buffbin.Length);
						if (line == 9)
						{
							buffbin = chs.GetBytes("</p><br>");	//说明11 结束
							ms.Write(buffbin, 0, buffbin.Length);
							bContent = true;
						}
					}
					line++;
				}

				// Flushes a 10-space block that ran to the end of the text with no later line to
				// carry it out.
				if (pre != string.Empty)	// 未打印的末尾文件
				{
					buffbin = chs.GetBytes(a_tabheader + pre + a_tabfooter);
					ms.Write(buffbin, 0, buffbin.Length);
				}

				// 在页面的底部显示返回按钮
				buffbin = chs.GetBytes("<div id=\"back\"><form><center>"
					+ "<input align=\"middle\" border=\"1\" type=\"button\" "
					+ "name=\"Submit\" value=\"返&nbsp;回\" style=\"border:1px "
					+ "solid #FFFFFF; font-family: 宋体; font-size: 9pt; width:87; "
					+ "height:20; color:#FFFFFF; background-color:#4682b4; "
					+ "padding-top:2\" onClick=\"history.back()\" "
					+ "onmouseover=\"this.style.backgroundColor='#A52A2A'\" "
					+ "onmouseout=\"this.style.backgroundColor='#4682b4'\">" 
					+ "</center></form></div>" );
				ms.Write(buffbin, 0, buffbin.Length);
				
				buffbin = chs.GetBytes("<div ID=\"oContextHTML\" STYLE=\"display:none;\">"
					+ " <div onclick=\"parent.print();parent.oPopup.hide()\" "
					+ "onmouseover=\"this.style.background='gold';\" "
					+ "onmouseout=\"this.style.background='#e4e4e4';\" "
					+ "style=\"border:1px solid black; font-family: 宋体; font-size: 9pt; "
					+ "height:12pt; justify;text-indent: 9pt;background:#e4e4e4; "
					+ "padding:4px; cursor:hand\">打印...</div>");
				ms.Write(buffbin, 0, buffbin.Length);

				buffbin = chs.GetBytes("<div onmouseover=\"this.style.background='gold'\" onmouseout=\"this.style.background='#e4e4e4'\" "
					+ "onclick=\"parent.location.reload();parent.oPopup.hide()\" "
					+ "STYLE=\"border-left:1px solid black; border-right:1px solid black; "
					+ "border-bottom:1px solid black; font-family: 宋体; font-size: 9pt; "
					+ "height:12pt; justify;text-indent: 9pt;background:#e4e4e4;"
					+ "padding:4px; cursor:hand; border-top:0px solid black\">刷新</div></div></body></html>");
				ms.Write(buffbin, 0, buffbin.Length);

				return makeHeader(request.MimeType, ms.Length, request.KeepAlive);
			}
			catch (Exception e) 
			{ 
				throw e;
			}
			finally 
			{
				if (oleReader != null)
					oleReader.Close();
				if (reader != null)
					reader.Close();
			}
		}

		/// <summary>
		/// Builds one page of a title list with paging links. The result set is cached in result
		/// and reused while the Request inequality operator reports the same request as preRequest.
		/// Page 0 marks a fresh search. Queries run by list type: y by parent and year, s by
		/// subject, t by parent and subject, i by issuer, d by date, k by keyword or author. An
		/// empty keyword search shows NOKEYWORD.HTM, and an empty result shows NOHIT.HTM.
		/// </summary>
		private string makeTitleList(Request request, MemoryStream ms)
		{
			// 用于保存所有的SQL命令
			string cmdString = string.Empty;

			// 用于保存数据的长度
			byte[] msbin = null;

			// 用于辩明请求是否已经有了结果集的变量
			OleDbDataAdapter adapter = null;
			bool bNoKeyword = false;

			// 用于获得当前页的页数
			int currentPage = int.Parse(request["page"]);
			// Page 0 replaces preRequest with a blank Request, so the cache check below compares
			// against an empty request and normally forces the query to run again. The page is
			// then shown as page 1.
			if (currentPage == 0) 
			{	//当前请求时 primary 请求时清除缓存
				preRequest = new Request();
				currentPage = 1;
			}

			try 
			{
				// 1. 检查当前的请求是否与上次相同，相同则不必形成缓冲
				if (preRequest != request) 
				{
					preRequest = request;
					// Clears the cached rows before refilling, so Fill does not add to the
					// previous search's table.
					result.Clear();
					switch (request["type"]) 
					{
						case "y":	// 按年或按词组选择
							cmdString = "SELECT Mainfile.docid, Mainfile.title, Mainfile.year, "
								+ "Mainfile.month, Mainfile.day FROM ccrdb!mainfile WHERE "
								+ "Mainfile.parentid = " + sqlNumber(request["pid"]) +
								" AND Mainfile.year = " +  sqlNumber(request["year"]) +
								sortBy;
							break;
						case "s": // 搜索主题
							cmdString = "SELECT Mainfile.docid, Mainfile.title, Mainfile.year, "
								+ "Mainfile.month, Mainfile.day FROM "
								+ " ccrdb!mainfile INNER JOIN ccrdb!sub2doc ON "
								+ " Mainfile.docid = Sub2doc.docid WHERE "
								+ "Sub2doc.subid = " + sqlNumber(request["sid"]) +
								sortBy;
							break;
						case "t":	// 按类别和下级类别搜索
							cmdString = "SELECT Mainfile.docid, Mainfile.title, Mainfile.year, "
								+ "Mainfile.month, Mainfile.day FROM "
								+ " ccrdb!mainfile INNER JOIN ccrdb!sub2doc ON "
								+ "Mainfile.docid = Sub2doc.docid WHERE Mainfile.parentid = " + 
								sqlNumber(request["pid"]) + " AND Sub2doc.subid = " +
								sqlNumber(request["sid"]) + sortBy;
							break;
						case "i":	// 按发行机构搜索
							cmdString = "SELECT Mainfile.docid, Mainfile.title, Mainfile.year, "
								+ "Mainfile.month, Mainfile.day FROM "
								+ " ccrdb!mainfile INNER JOIN ccrdb!iss2doc ON "
								+ " Mainfile.docid = Iss2doc.docid WHERE "
								+ "Iss2doc.issuerid = " + sqlNumber(request["iid"]) +
								sortBy;
							break;
						case "d":	// 按年月日搜索
							cmdString = "SELECT Mainfile.docid, Mainfile.title, Mainfile.year, "
								+ "Mainfile.month, Mainfile.day FROM ccrdb!mainfile WHERE "
								+ "Mainfile.year = " + sqlNumber(request["yid"]) +
								" AND Mainfile.month = " + sqlNumber(request["mid"]);
							// The day is optional: with an empty did, the whole month is listed.
							if (request["did"] != string.Empty)
								cmdString += " AND Mainfile.day = " + sqlNumber(request["did"]);
							cmdString += sortBy;
							break;
						case "k":	// 按关键字搜索
							// Search terms arrive URL-encoded as code page 936 bytes, so they are
							// decoded with chs; sqlText then strips double quotes that would end
							// the SQL string literal.
							string keyword1 = sqlText(HttpUtility.UrlDecode(
								request["T1"], chs).Trim());
							string keyword2 = sqlText(HttpUtility.UrlDecode(
								request["T2"], chs).Trim());
							string author1 = sqlText(HttpUtility.UrlDecode(
								request["T3"], chs).Trim());
							string author2 = sqlText(HttpUtility.UrlDecode(
								request["T4"], chs).Trim());
							// Keywords match the title and authors match through the author joins;
							// terms of the same kind are ANDed together.
							if (keyword1 != string.Empty || keyword2 != string.Empty ||
								author1 != string.Empty || author2 != string.Empty)
							{
								bool bFullText = request["C1"] == "ON";
								string condition1 = string.Empty;
								string condition2 = string.Empty;
								string condition3 = string.Empty;

								if (author1 != string.Empty || author2 != string.Empty)
								{
									cmdString = "SELECT Mainfile.docid, Mainfile.title, Mainfile.year, "
										+ "Mainfile.month, Mainfile.day FROM "
										+ " ccrdb!mainfile INNER JOIN ccrdb!auth2doc INNER JOIN "
										+ " ccrdb!authors ON  Authors.authorid = Auth2doc.authorid ON "
										+ " Mainfile.docid = Auth2doc.docid WHERE ";
									if (author1 != string.Empty)
										condition2 = "Authors.author LIKE \"%" + author1 + "%\"";
									if (author2 != string.Empty)
									{
										condition2 += condition2 != string.Empty ? " AND " : string.Empty;
										condition2 += "Authors.author LIKE \"%" + author2 + "%\"";
									}
								}
								else
									cmdString = "SELECT Mainfile.docid, Mainfile.title, Mainfile.year, "
										+ "Mainfile.month, Mainfile.day FROM ccrdb!mainfile WHERE ";

								if (keyword1 != string.Empty)
								{
									condition1 = "Mainfile.title LIKE \"%" + keyword1 + "%\"";
									if (bFullText)
										condition3 = "Mainfile.contents LIKE \"%" + keyword1 + "%\"";
								}
								if (keyword2 != string.Empty)
								{
									condition1 += condition1 != string.Empty ? " AND " : string.Empty;
									condition1 += "Mainfile.title LIKE \"%" + keyword2 + "%\"";
									if (bFullText)
									{
										condition3 += condition3 != string.Empty ? " AND " : string.Empty;
										condition3 += "Mainfile.contents LIKE \"%" + keyword2 + "%\"";
									}
								}
								
								// With full text on, the title conditions are ORed with the
								// matching contents conditions. For example, T1 "abc" with C1=ON
								// and no author gives (Mainfile.title LIKE "%abc%") OR
								// (Mainfile.contents LIKE "%abc%"). Any author condition is then
								// ANDed to the whole.
								if (condition1 != string.Empty)
								{
									if (bFullText)
										condition1 = " (" + condition1 + ") OR (" + condition3 + ")";
									if (condition2 != string.Empty)
										cmdString += "(" + condition1 + ") AND (" + 
											condition2 + ")" ;
									else
										cmdString += condition1;
								}
								else
									cmdString += condition2;

								// 将结果集转换成可以发送的格式
								cmdString = defEn.GetString(chs.GetBytes(cmdString + sortBy));
							}
							else
								bNoKeyword = true;
							break;
					}

					if (!bNoKeyword)
					{
						adapter = new OleDbDataAdapter(cmdString, connection);
						adapter.Fill(result, "Titles");
					}
				}   // End of test whether request is a pre request

				DataRowCollection rows;
				// 3. 建立程序头
				if (bNoKeyword)
				{
					getFileHead(ms, "NOKEYWORD.HTM");
				}
				else
				{
					rows = result.Tables["Titles"].Rows;
				
					if (rows.Count > 0)
					{
						getFileHead(ms, "LISTHEAD.HTM");
						// Rows per page come from settings; the links bar shows up to 10 page
						// numbers.
						int number = settings.Items;
						int barItem = 10;	// 书签每页的数目
						// For example, with 20 items per page, page 3 starts at item 41. A page
						// past the end resets to page 1: 45 rows and page 4 give item 61, which
						// exceeds 45.
						int beginItem = (currentPage - 1) * number + 1;

						if (beginItem > rows.Count)
						{
							beginItem = 1;
							currentPage = 1;
						}

						int count = 1;
						// First page number in the current group of ten. Page 3 gives (2/10)*10+1
						// = 1, and page 13 gives 11.
						int barIndex = (currentPage - 1)/ barItem * barItem + 1;
						// Starting above number makes the first loop pass count page 1; after
						// that, index rises once every number rows, so it counts the pages reached
						// so far.
						int newIndex = number + 1;
						int index = 0;

						// 4. 建立 BOOKMARK
						// 指示用户当前浏览的记录是在记录集合中的位置
						string bookmark = "</td></tr></table></td></tr><tr>" +
							"<td width=\"100%\" class=\"links\"><b>(&nbsp;" +
							beginItem.ToString() + "&nbsp;-&nbsp;" + 
							Math.Min(rows.Count, beginItem + number - 1) + 
							"/" + rows.Count.ToString() + "&nbsp;)</b>" + 
							"<img border=\"0\" src=\"images/1x1.gif\" width=\"18\" height=\"1\">";

						// 上一页
						if (currentPage > 1) 
							bookmark += "<a href=\"" + preRequest.LinkString + (currentPage - 1).ToString() +
								"\"><img border=\"0\" src=\"prev.gif\" align=\"texttop\" alt=\"上页\" width=\"19\" height=\"19\"></a>&nbsp;&nbsp;";

						// 跳过已显示的内容
						if (barIndex > 1)
							bookmark += "<a href=\"" + preRequest.LinkString + (barIndex - 1).ToString() +
								"\">&lt;&lt;</a>&nbsp;&nbsp;";

						while( count <= rows.Count )
						{
							// 只显示当前页中的记录
							if( count >= beginItem && count - beginItem < number)
							{
								DataRow row = rows[count - 1];
								msbin = chs.GetBytes("<td nowrap class=\"number\">" + 
									count.ToString() + ".</td>");
								ms.Write(msbin, 0, msbin.Length);
								msbin = chs.GetBytes("<td nowrap width=\"100%\"><div class=\"title\" onmouseover=\"starthover()\" "
									+ " onmouseout=\"endtip()\"><a href=\"contents.htm?id="
									+ row[0].ToString() + "\">" +
									chs.GetString(defEn.GetBytes(((string)row[1]).Trim())) + 
									"</a></div></td>");
								ms.Write(msbin, 0, msbin.Length);
								msbin = chs.GetBytes("<td nowrap class=\"date\">" + 
									string.Format("{0:F0}.{1:F0}.{2:F0}", row[2], row[3], row[4]) +
									"</td></tr>");
								ms.Write(msbin, 0, msbin.Length);
							}
							if (newIndex > number)
							{
								index++;

								// 生成 bookmark urL 字符串
								if (index >= barIndex && index - barIndex < barItem)
								{
									if (index == currentPage)
										bookmark += "[<b>" + index.ToString() + "</b>]&nbsp;&nbsp;";
									else
										bookmark += "<a href=\"" + preRequest.LinkString + 
											index.ToString() + "\">" + index.ToString() +
											"</a>&nbsp;&nbsp;";
								}

								// Once index passes the last page of the group, a ">>" link to
								// that next page is added and the scan stops. The current page
								// always lies inside the group, so its rows were already written.
								if(index - barIndex == barItem)
								{
									if (rows.Count > count - 1)
										bookmark += "<a href=\"" + preRequest.LinkString + 
											index.ToString() +
											"\">&gt;&gt;</a>&nbsp;&nbsp;";
									break;
								}
								newIndex = 1;
							}
							count++;
							newIndex++;
						}

						// 返回 bookmark 字符串 
						msbin = chs.GetBytes(bookmark);
						ms.Write(msbin, 0, msbin.Length);

						// 下一页
						if (index > currentPage) 
						{
							msbin = chs.GetBytes("<a href=\"" + preRequest.LinkString + 
								(currentPage + 1).ToString() +
								"\"><img border=\"0\" src=\"next.gif\" align=\"texttop\" alt=\"下页\" width=\"19\" height=\"19\"></a>");
							ms.Write(msbin, 0, msbin.Length);
						}

						// 输出页脚部分
						msbin = chs.GetBytes("</td></tr></table><div id=\"tooltip\" class=\"tip\"></div>");
						ms.Write(msbin, 0, msbin.Length);

						msbin = chs.GetBytes("<div ID=\"oContextHTML\" STYLE=\"display:none;\">"
							+ " <div onclick=\"parent.print();parent.oPopup.hide()\" "
							+ "onmouseover=\"this.style.background='gold';\" "
							+ "onmouseout=\"this.style.background='#e4e4e4';\" "
							+ "style=\"border:1px solid black; font-family: 宋体; font-size: 9pt; "
							+ "height:12pt; justify;text-indent: 9pt;background:#e4e4e4; "
							+ "padding:4px; cursor:hand\">打印...</div>");
						ms.Write(msbin, 0, msbin.Length);
						msbin = chs.GetBytes("<div onmouseover=\"this.style.background='gold'\" onmouseout=\"this.style.background='#e4e4e4'\" "
							+ "onclick=\"parent.location.reload();parent.oPopup.hide()\" "
							+ "STYLE=\"border-left:1px solid black; border-right:1px solid black; "
							+ "border-bottom:1px solid black; font-family: 宋体; font-size: 9pt; "
							+ "height:12pt; justify;text-indent: 9pt;background:#e4e4e4;"
							+ "padding:4px; cursor:hand; border-top:0px solid black\">刷新</div></div></body></html>");
						ms.Write(msbin, 0, msbin.Length);
					}
					else 
					{
						getFileHead(ms, "NOHIT.HTM");
					}
				} // End of making title list 

				// 组织 header 
				return makeHeader(request.MimeType, ms.Length, request.KeepAlive);
			} 
			catch (Exception e) 
			{ 
				throw e;
			}
			finally 
			{
				if (adapter != null)
					adapter.Dispose();
			}
		}

		/// <summary>
		/// Writes a drop-down list page: type 1 lists subjects under SUBHEAD.HTM and type 2 lists
		/// issuers under ISSHEAD.HTM. Each option carries the id as its value and the decoded name
		/// as its text. The head fragment is expected to open the select element that this method
		/// closes.
		/// </summary>
		private string makeListBox(Request request, MemoryStream ms, int type)
		{
			// SQL 命令
			OleDbDataReader oleReader = null;
			byte[] msbin = null;
			string cmdString = string.Empty;
			string fileName = string.Empty;

			// 根据选择的不同建立特定的 SQL 命令
			switch (type)
			{
				case 1:
					cmdString = "SELECT Subjects.subject, Subjects.subid FROM "
						+ "ccrdb!subjects ORDER BY Subjects.subject";
					fileName = "SUBHEAD.HTM";
					break;
				case 2:
					cmdString = "SELECT Issuers.issuer, Issuers.issuerid FROM "
						+ "ccrdb!issuers ORDER BY Issuers.issuer";
					fileName = "ISSHEAD.HTM";
					break;
			}

			try 
			{
				getFileHead(ms, fileName);
				OleDbCommand command = new OleDbCommand(cmdString, connection);
				oleReader = command.ExecuteReader();
				while (oleReader.Read()) 
				{
					// 逐条输出类别信息
					msbin = chs.GetBytes("<option value=\"" + oleReader.GetInt32(1) + "\">"
						+ chs.GetString(defEn.GetBytes(oleReader.GetString(0).Trim())) + "</option>");
					ms.Write(msbin, 0, msbin.Length);
				}

				// 输出页脚部分
				msbin = chs.GetBytes("</select></form>");
				ms.Write(msbin, 0, msbin.Length);
				msbin = chs.GetBytes("<div ID=\"oContextHTML\" STYLE=\"display:none;\">"
					+ " <div onclick=\"parent.print();parent.oPopup.hide()\" "
					+ "onmouseover=\"this.style.background='gold';\" "
					+ "onmouseout=\"this.style.background='#e4e4e4';\" "
					+ "style=\"border:1px solid black; font-family: 宋体; font-size: 9pt; "
					+ "height:12pt; justify;text-indent: 9pt;background:#e4e4e4; "
					+ "padding:4px; cursor:hand\">打印...</div>");
				ms.Write(msbin, 0, msbin.Length);
				msbin = chs.GetBytes("<div onmouseover=\"this.style.background='gold'\" onmouseout=\"this.style.background='#e4e4e4'\" "
					+ "onclick=\"parent.location.reload();parent.oPopup.hide()\" "
					+ "STYLE=\"border-left:1px solid black; border-right:1px solid black; "
					+ "border-bottom:1px solid black; font-family: 宋体; font-size: 9pt; "
					+ "height:12pt; justify;text-indent: 9pt;background:#e4e4e4;"
					+ "padding:4px; cursor:hand; border-top:0px solid black\">刷新</div></div></body></html>");
				ms.Write(msbin, 0, msbin.Length);

				// 组织 header 
				return makeHeader(request.MimeType, ms.Length, request.KeepAlive);
			} 
			catch (Exception e) 
			{ 
				throw e;
			}
			finally 
			{
				if (oleReader != null)
					oleReader.Close();
			}
		}

		/// <summary>
		/// Response 主函数， 用于解析请求并向客户端发送数据。
		/// </summary>
		/// <param name="request">请求的解析类</param>
		/// <param name="handler">发送 Response 的 Socket</param>
		/// <returns>是否需要再保持此连接</returns>
		public bool Response(Request request, Socket handler)
		{
			// One lock per instance serializes requests, because the connection, the cached result
			// and preRequest are shared by every call.
			lock( this )
			{
				// After more than 120 seconds idle, the connection is closed and reopened before
				// use. The int subtraction also gives the right interval when TickCount wraps
				// around.
				if (Environment.TickCount - connIdleTime > 120 * 1000)
				{
					connection.Close();
					connection.Open();
				}
				connIdleTime = Environment.TickCount;

				// 1. 创建内存流
				MemoryStream ms = new MemoryStream();

				// 2. 创建 Header 缓冲区
				string header = string.Empty;

				// 3. 请求的资源类型为 查询 请求，寻找符合条件的记录集
				switch( request.FileName ) 
				{
					case "NAVIGATOR.HTM":	//休眠页
						header = makeToc(request, ms);
						break;
					case "NODES.XML":		// XML 格式的目录结构
						header = makeSubToc(request, ms);
						break;
					case "TOCSUBJS.HTM":
						header = makeTocSub(request, ms);
						break;
					case "CONTENTS.HTM":	// 回行目的文件
						header = makeContents(request, ms);
						break;
					case "TITLELIST.HTM" :	// 查询结果是 title
						header = makeTitleList(request, ms);
						break;
					case "SUBJECTS.HTM":	
						header = makeListBox(request, ms, 1);
						break;
					case "ISSUERS.HTM":	
						header = makeListBox(request, ms, 2);
						break;
					case "YEARS.HTM":	
						header = makeYearToc(request, ms);
						break;
					default:	// 文件资源
						header = makeFileData(request, ms);
						break;
				}
				
				// 发送最后的 response or Exception
				if( handler != null && handler.Connected && ms != null ) 
				{
					try
					{
						handler.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 5000);
						handler.Send(Encoding.ASCII.GetBytes(header));
						handler.Send(ms.ToArray());
						handler.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 0);

						return request.KeepAlive;
					}
					catch(Exception e)
					{
						throw e;
					}
					finally
					{
						ms.Close();
					}
				}
				// Reached only when the socket is missing or no longer connected, so the caller
				// sees a socket error instead of a result.
				throw new System.Net.Sockets.SocketException();
			}
		}

		/// <summary>
		/// Builds an HTTP/1.0 200 header. The optional Connection line goes between the Date and
		/// Content-Type lines. For example, with keepAlive false, "text/html " and length 1234, it
		/// ends with "Connection: close\r\nContent-Type: text/html\r\nContent-Length:
		/// 1234\r\n\r\n". The Date uses the "r" (RFC 1123) format.
		/// </summary>
		private string makeHeader(string mimeType, long contentLength, bool keepAlive)
		{
			string header = "HTTP/1.0 200 OK\r\nServer: VALREREL-WS/1.0\r\nDate: " 
				+ DateTime.Now.ToString("r") 
				+ "{0}\r\nContent-Type: {1}\r\nContent-Length: {2}\r\n\r\n";
			string con = keepAlive ? string.Empty : "\r\nConnection: close";
			header = string.Format(header, con, mimeType.Trim(), contentLength);
			return header;
		}

		/// <summary>
		/// Counts only space characters before the first other character, so "    text" gives 4 and
		/// a tab stops the count. An empty string gives 0.
		/// </summary>
		private int leadingSpaces(string stringLine)
		{
			int spaces = 0;
			if( stringLine != string.Empty )
			{
				while (stringLine[spaces] == ' ')
					spaces++;
			}
			return spaces;
			}

		// 将请求中的数值转换为 SQL 数值常量
		private string sqlNumber(string value)
		{
			// Only a reformatted number reaches the SQL text. Invariant parsing allows a sign,
			// thousands separators and a decimal point, so " 1,000 " becomes "1000". Non-numeric
			// input throws FormatException, and null throws ArgumentNullException.
			return decimal.Parse(value, NumberStyles.Number, 
				CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
		}

		// 去除会结束 SQL 字符串常量的引号
		private string sqlText(string value)
		{
			// Null becomes an empty string; for example, ab"c becomes abc.
			return value == null ? string.Empty : value.Replace("\"", string.Empty);
		}

	}
}
