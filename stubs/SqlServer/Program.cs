// Stand-in for SQL Server, which doesn't run here. It listens on 127.0.0.1 at the port given as its
// argument and speaks enough TDS for System.Data.SqlClient: pre-login (no encryption), login, SQL
// batch and RPC sp_executesql. Each statement runs on SQLite; the server keeps
// sys.dm_exec_sessions itself, one row per open connection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

static class Program {
	static readonly SqliteConnection Database = new SqliteConnection("Data Source=:memory:");
	static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
	static int _lastSession = 50;

	static void Main(string[] args) {
		Database.Open();
		// The stub's sys.dm_exec_sessions has just these six columns, unlike SQL Server's view,
		// which has many more.
		Execute("ATTACH ':memory:' AS sys; CREATE TABLE sys.dm_exec_sessions (session_id INTEGER PRIMARY KEY, login_name TEXT, " +
			"host_name TEXT, program_name TEXT, host_process_id INTEGER, login_time TEXT)");
		TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		Console.WriteLine("listening on 127.0.0.1:" + args[0]);
		while (true) {
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => Serve(client)) { IsBackground = true }.Start();
		}
	}

	static void Execute(string sql, params object[] values) {
		lock (Database)
			using (SqliteCommand command = new SqliteCommand(sql, Database)) {
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				command.ExecuteNonQuery();
			}
	}

	static void Serve(TcpClient client) {
		int session = Interlocked.Increment(ref _lastSession);
		NetworkStream stream = client.GetStream();
		try {
			byte type;
			for (byte[] message; (message = ReadMessage(stream, out type)) != null; ) {
				MemoryStream answer = new MemoryStream();
				BinaryWriter w = new BinaryWriter(answer);
				if (type == 0x12) // pre-login: VERSION 11.0, ENCRYPTION 0x02 (not supported)
					w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
				else if (type == 0x10)
					Login(message, session, w);
				else if (type == 0x01) {
					int headers = BitConverter.ToInt32(message, 0);
					Run(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>(), w);
				}
				else if (type == 0x03)
					Rpc(message, w);
				else if (type == 0x06) // attention
					Done(w, 0x20, 0, 0);
				Send(stream, answer.ToArray(), session);
			}
		}
		catch (IOException) { }
		finally {
			Execute("DELETE FROM sys.dm_exec_sessions WHERE session_id = @p0", session);
			client.Close();
		}
	}

	/// <summary>A message is one or more packets; only status bit 0x01 ends it.</summary>
	static byte[] ReadMessage(Stream stream, out byte type) {
		MemoryStream message = new MemoryStream();
		byte[] header = new byte[8];
		do {
			if (!ReadFully(stream, header))
				break;
			byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
			if (!ReadFully(stream, body))
				break;
			message.Write(body, 0, body.Length);
		} while ((header[1] & 1) == 0);
		type = header[0];
		return (header[1] & 1) == 1 ? message.ToArray() : null;
	}

	static bool ReadFully(Stream stream, byte[] buffer) {
		for (int read = 0, count; read < buffer.Length; read += count)
			if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
				return false;
		return true;
	}

	static void Send(Stream stream, byte[] data, int session) {
		int offset = 0, packet = 1;
		do {
			int size = Math.Min(4096 - 8, data.Length - offset);
			byte status = (byte)(offset + size == data.Length ? 1 : 0);
			stream.Write(new byte[] { 0x04, status, (byte)((size + 8) >> 8), (byte)(size + 8), (byte)(session >> 8), (byte)session, (byte)packet++, 0 }, 0, 8);
			stream.Write(data, offset, size);
			offset += size;
		} while (offset < data.Length);
	}

	static string LoginString(byte[] login, int at) {
		return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), 2 * BitConverter.ToUInt16(login, at + 2));
	}

	static void Login(byte[] login, int session, BinaryWriter w) {
		// The login is recorded without checking the user or password, unlike SQL Server, which
		// rejects bad credentials.
		Execute("INSERT INTO sys.dm_exec_sessions VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", session, LoginString(login, 40),
			LoginString(login, 36), LoginString(login, 48), BitConverter.ToInt32(login, 16), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
		byte[] name = Encoding.Unicode.GetBytes("SQLite");
		w.Write((byte)0xAD); // LOGINACK: TDS 7.4, program name and version 11.0
		w.Write((ushort)(10 + name.Length));
		w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
		w.Write(name);
		w.Write(new byte[] { 11, 0, 0, 0 });
		w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); // ENVCHANGE: collation
		w.Write(Collation);
		w.Write((byte)0);
		Done(w, 0, 0, 0);
	}

	/// <summary>sp_executesql: @stmt, @params, then the named parameters.</summary>
	static void Rpc(byte[] m, BinaryWriter w) {
		int at = BitConverter.ToInt32(m, 0);
		if (BitConverter.ToUInt16(m, at) != 0xFFFF || BitConverter.ToUInt16(m, at + 2) != 10) {
			Error(w, "Only sp_executesql is supported");
			return;
		}
		at += 6;
		List<SqliteParameter> parameters = new List<SqliteParameter>();
		while (at < m.Length) {
			string name = Encoding.Unicode.GetString(m, at + 1, 2 * m[at]);
			at += 1 + 2 * m[at] + 1;
			byte type = m[at++];
			object value = DBNull.Value;
			if (type == 0xE7) {
				at += 2 + 5;
				int length = BitConverter.ToUInt16(m, at);
				at += 2;
				if (length != 0xFFFF)
					value = Encoding.Unicode.GetString(m, at, length);
				at += length == 0xFFFF ? 0 : length;
			}
			else {
				int length = m[at + 1];
				at += 2;
				if (length > 0 && type == 0x26)
					value = length == 8 ? BitConverter.ToInt64(m, at) : length == 4 ? BitConverter.ToInt32(m, at) : length == 2 ? BitConverter.ToInt16(m, at) : m[at];
				else if (length > 0 && type == 0x6D)
					value = length == 8 ? BitConverter.ToDouble(m, at) : BitConverter.ToSingle(m, at);
				else if (length > 0 && type == 0x6F) // days since 1900, 1/300 s
					value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0)
						.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
				else if (length > 0) {
					Error(w, "Unsupported parameter type 0x" + type.ToString("X2"));
					return;
				}
				at += length;
			}
			parameters.Add(new SqliteParameter(name, value));
		}
		Run((string)parameters[0].Value, parameters.Skip(2).ToList(), w);
	}

	static void Run(string sql, List<SqliteParameter> parameters, BinaryWriter w) {
		try {
			lock (Database)
				using (SqliteCommand command = new SqliteCommand(sql, Database)) {
					command.Parameters.AddRange(parameters);
					using (SqliteDataReader reader = command.ExecuteReader()) {
						do {
							if (reader.FieldCount > 0)
								Result(reader, w);
						} while (reader.NextResult());
						Done(w, 0x10, 0, Math.Max(0, reader.RecordsAffected));
					}
				}
		}
		catch (Exception e) when (e is SqliteException || e is InvalidOperationException) {
			Error(w, e.Message);
		}
	}

	/// <summary>COLMETADATA, the rows and a DONE; a column is INTN 8, FLTN 8 or NVARCHAR(4000).</summary>
	static void Result(SqliteDataReader reader, BinaryWriter w) {
		List<object[]> rows = new List<object[]>();
		while (reader.Read()) {
			object[] row = new object[reader.FieldCount];
			reader.GetValues(row);
			rows.Add(row);
		}
		byte[] types = new byte[reader.FieldCount];
		w.Write((byte)0x81);
		w.Write((ushort)types.Length);
		for (int c = 0; c < types.Length; c++) {
			List<object> values = rows.Select(row => row[c]).Where(value => value != DBNull.Value).ToList();
			// Each column's type is chosen from the values it returns rather than from a declared
			// type, unlike SQL Server. A column that is all NULL, or that mixes numbers with text,
			// is sent as NVARCHAR.
			types[c] = values.Count > 0 && values.All(value => value is long) ? (byte)0x26
				: values.Count > 0 && values.All(value => value is long || value is double) ? (byte)0x6D : (byte)0xE7;
			w.Write(0);
			w.Write((ushort)9);
			w.Write(types[c]);
			if (types[c] == 0xE7) {
				w.Write((ushort)8000);
				w.Write(Collation);
			}
			else
				w.Write((byte)8);
			string name = reader.GetName(c);
			w.Write((byte)name.Length);
			w.Write(Encoding.Unicode.GetBytes(name));
		}
		foreach (object[] row in rows) {
			w.Write((byte)0xD1);
			for (int c = 0; c < types.Length; c++) {
				if (types[c] == 0xE7 && row[c] == DBNull.Value)
					w.Write((ushort)0xFFFF);
				else if (types[c] == 0xE7) {
					string text = Convert.ToString(row[c], CultureInfo.InvariantCulture);
					// Text is cut to 4000 characters, whereas SQL Server returns the whole value
					// of an nvarchar(max) column.
					byte[] bytes = Encoding.Unicode.GetBytes(text.Length > 4000 ? text.Substring(0, 4000) : text);
					w.Write((ushort)bytes.Length);
					w.Write(bytes);
				}
				else if (row[c] == DBNull.Value)
					w.Write((byte)0);
				else {
					w.Write((byte)8);
					if (types[c] == 0x26)
						w.Write((long)row[c]);
					else
						w.Write(Convert.ToDouble(row[c]));
				}
			}
		}
		Done(w, 0x11, 0xC1, rows.Count);
	}

	static void Done(BinaryWriter w, ushort status, ushort command, long rows) {
		w.Write((byte)0xFD);
		w.Write(status);
		w.Write(command);
		w.Write(rows);
	}

	/// <summary>ERROR (class 16) then DONE with the error bit.</summary>
	static void Error(BinaryWriter w, string message) {
		byte[] text = Encoding.Unicode.GetBytes(message), server = Encoding.Unicode.GetBytes("SQLite");
		w.Write((byte)0xAA);
		w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
		// Every error uses number 50000, state 1 and class 16, whereas SQL Server reports a number
		// specific to each error.
		w.Write(50000);
		w.Write(new byte[] { 1, 16 });
		w.Write((ushort)(text.Length / 2));
		w.Write(text);
		w.Write((byte)(server.Length / 2));
		w.Write(server);
		w.Write((byte)0);
		w.Write(1);
		Done(w, 0x02, 0, 0);
	}
}
