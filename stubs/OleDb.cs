// Stand-in for the Visual FoxPro OLE DB provider (VFPOLEDB.1) behind System.Data.OleDb, which is
// Windows COM and which Mono does not implement. It is compiled into the program only off Windows,
// holds only the members that DataAccess calls, and hands on to SQLite through Mono.Data.Sqlite:
// the connection string's Data Source names an SQLite file (see stubs/ccrdb.sql), and the Visual
// FoxPro SQL that DataAccess sends is turned into SQLite's dialect outside its string literals.
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal SqliteConnection sqlite;

		/// <summary>
		/// Keeps only the Data Source, a Windows path whose backslashes become '/'; Provider, Mode
		/// and Collating Sequence are ignored. A missing file fails Open, as the provider does.
		/// </summary>
		public OleDbConnection(string connectionString)
		{
			string dataSource = string.Empty;
			foreach (string pair in connectionString.Split(';'))
			{
				int equals = pair.IndexOf('=');
				if (equals > 0 && pair.Substring(0, equals).Trim().ToLower() == "data source")
					dataSource = pair.Substring(equals + 1).Trim().Replace('\\', '/');
			}
			sqlite = new SqliteConnection("Data Source=" + dataSource + ";FailIfMissing=True");
		}

		public ConnectionState State
		{
			get { return sqlite.State; }
		}

		public void Open()
		{
			sqlite.Open();
		}

		public void Close()
		{
			sqlite.Close();
		}

		/// <summary>
		/// Turns Visual FoxPro SQL into SQLite's. String literals are set aside first, so a
		/// searched word is never rewritten, and come back single-quoted.
		/// </summary>
		internal static string Translate(string foxSql)
		{
			ArrayList literals = new ArrayList();
			string sql = Regex.Replace(foxSql, "\"([^\"]*)\"", delegate(Match m)
			{
				literals.Add("'" + m.Groups[1].Value.Replace("'", "''") + "'");
				return "\u0001" + (literals.Count - 1) + "\u0001";
			});
			RegexOptions ic = RegexOptions.IgnoreCase;
			sql = Regex.Replace(sql, @"\bccrdb!", string.Empty, ic);
			sql = Regex.Replace(sql, @"\.T\.", "1", ic);
			sql = Regex.Replace(sql, @"\.F\.", "0", ic);
			sql = Regex.Replace(sql, @"\bALLTRIM\(", "trim(", ic);
			sql = Regex.Replace(sql, @"\bSTR\(", "printf('%10d', ", ic);
			sql = Regex.Replace(sql, @"\bisnull\(\s*([^()]*?)\s*\)", "($1 IS NULL)", ic);
			// a INNER JOIN b INNER JOIN c ON x ON y: SQLite needs the inner join in parentheses.
			sql = Regex.Replace(sql, @"\bJOIN\s+(\w+)\s+INNER\s+JOIN\s+(\w+)\s+ON\s+(.+?)\s+ON\b",
				"JOIN ($1 INNER JOIN $2 ON $3) ON", ic);
			return Regex.Replace(sql, "\u0001(\\d+)\u0001", delegate(Match m)
			{
				return (string)literals[int.Parse(m.Groups[1].Value)];
			});
		}
	}

	public class OleDbCommand
	{
		private SqliteCommand command;

		public OleDbCommand(string cmdText, OleDbConnection connection)
		{
			command = new SqliteCommand(OleDbConnection.Translate(cmdText), connection.sqlite);
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(command.ExecuteReader());
		}

		public OleDbDataReader ExecuteReader(CommandBehavior behavior)
		{
			return new OleDbDataReader(command.ExecuteReader(behavior));
		}
	}

	public class OleDbDataReader
	{
		private SqliteDataReader reader;
		private int bytesColumn = -1;
		private byte[] bytes;

		internal OleDbDataReader(SqliteDataReader reader)
		{
			this.reader = reader;
		}

		public bool Read()
		{
			bytesColumn = -1;
			return reader.Read();
		}

		public void Close()
		{
			reader.Close();
		}

		public object GetValue(int i)
		{
			return reader.GetValue(i);
		}

		public string GetString(int i)
		{
			return Convert.ToString(reader.GetValue(i));
		}

		public int GetInt32(int i)
		{
			return Convert.ToInt32(reader.GetValue(i));
		}

		public decimal GetDecimal(int i)
		{
			return Convert.ToDecimal(reader.GetValue(i));
		}

		public bool GetBoolean(int i)
		{
			return Convert.ToBoolean(reader.GetValue(i));
		}

		/// <summary>
		/// A BLOB as stored; a text column in the system code page, as the provider gives a memo.
		/// </summary>
		public long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
		{
			if (bytesColumn != i)
			{
				object value = reader.GetValue(i);
				bytes = value is byte[] ? (byte[])value : Encoding.Default.GetBytes(Convert.ToString(value));
				bytesColumn = i;
			}
			int count = (int)Math.Max(0, Math.Min(length, bytes.Length - dataIndex));
			Array.Copy(bytes, dataIndex, buffer, bufferIndex, count);
			return count;
		}
	}

	public class OleDbDataAdapter : IDisposable
	{
		private SqliteDataAdapter adapter;

		public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
		{
			adapter = new SqliteDataAdapter(OleDbConnection.Translate(selectCommandText), selectConnection.sqlite);
		}

		public int Fill(DataSet dataSet, string srcTable)
		{
			return adapter.Fill(dataSet, srcTable);
		}

		public void Dispose()
		{
			adapter.Dispose();
		}
	}
}
