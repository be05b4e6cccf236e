// Stands in for SQL Server, which can't be had here: it speaks the part of TDS that System.Data.SqlClient
// uses for this library (login, transactions, stored procedure calls; see shared/tds-notes.md) and hands
// the work to MariaDB through MySqlConnector. Sign-in is not rebuilt: any user and password are let in.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySqlConnector;

namespace SqlServerStandIn {

  class Program {
    static void Main(string[] args) {
      int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
      string mariaDb = args.Length > 1 ? args[1] : "Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=root;Database=sqltx";
      TcpListener listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      while (true) {
        Session session = new Session(listener.AcceptTcpClient(), mariaDb);
        new Thread(session.Run).Start();
      }
    }
  }

  /// <summary>
  /// One client connection, with its own MariaDB connection.
  /// </summary>
  class Session {
    private static readonly byte[] s_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    /// <summary>
    /// Every transaction in every session gets this same descriptor. SQL Server gives each
    /// transaction it begins a descriptor of its own.
    /// </summary>
    private static readonly byte[] s_txDescriptor = { 1, 0, 0, 0, 0, 0, 0, 0 };
    private static readonly DateTime s_dateBase = new DateTime(1900, 1, 1);
    private Stream m_stream;
    private MySqlConnection m_db;
    private MySqlTransaction m_tx;
    private BinaryWriter m_out;

    internal Session(TcpClient client, string mariaDb) {
      m_stream = client.GetStream();
      m_db = new MySqlConnection(mariaDb);
    }

    internal void Run() {
      try {
        byte type;
        BinaryReader msg;
        while ((msg = ReadMessage(out type)) != null) {
          m_out = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
          try {
            if (type == 0x12) {
              // VERSION and ENCRYPTION (not supported) options.
              m_out.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });
            } else if (type == 0x10) {
              Login();
            } else {
              // Both requests begin with ALL_HEADERS, whose length counts itself.
              msg.BaseStream.Position = msg.ReadInt32();
              if (type == 0x0E) {
                Transact(msg);
              } else {
                Call(msg);
              }
            }
          } catch (Exception e) {
            WriteError(e, type == 0x03 ? (byte) 0xFE : (byte) 0xFD);
          }
          Send();
        }
      } catch (IOException) {
      } finally {
        m_db.Dispose();
        m_stream.Close();
      }
    }

    private void Login() {
      m_db.Open();
      WriteEnvChange(7, s_collation, new byte[0]);
      string program = "StandIn";
      m_out.Write((byte) 0xAD);
      m_out.Write((short) (10 + 2 * program.Length));
      m_out.Write(new byte[] { 1, 0x74, 0, 0, 4 });
      WriteBVarChar(program);
      m_out.Write(new byte[] { 1, 0, 0, 0 });
      WriteDone(0xFD, 0, 0);
    }

    private void Transact(BinaryReader msg) {
      short request = msg.ReadInt16();
      if (request == 5) {
        IsolationLevel[] levels = { IsolationLevel.ReadUncommitted, IsolationLevel.ReadCommitted,
          IsolationLevel.RepeatableRead, IsolationLevel.Serializable, IsolationLevel.Snapshot };
        m_tx = m_db.BeginTransaction(levels[msg.ReadByte() - 1]);
        WriteEnvChange(8, s_txDescriptor, new byte[0]);
      } else {
        // 7 commits, 8 rolls back; the answers are ENVCHANGE types 9 and 10.
        if (request == 7) {
          m_tx.Commit();
        } else {
          m_tx.Rollback();
        }
        m_tx.Dispose();
        m_tx = null;
        WriteEnvChange((byte) (request + 2), new byte[0], s_txDescriptor);
      }
      WriteDone(0xFD, 0, 0);
    }

    /// <summary>
    /// Calls the MariaDB procedure of the RPC's name; its OUT RETURN_VALUE stands for T-SQL's RETURN.
    /// </summary>
    private void Call(BinaryReader msg) {
      MySqlCommand cmd = new MySqlCommand(new string(msg.ReadChars(msg.ReadInt16())), m_db, m_tx);
      cmd.CommandType = CommandType.StoredProcedure;
      msg.ReadInt16();
      List<KeyValuePair<MySqlParameter, byte[]>> outputs = new List<KeyValuePair<MySqlParameter, byte[]>>();
      while (msg.BaseStream.Position < msg.BaseStream.Length) {
        string name = new string(msg.ReadChars(msg.ReadByte())).Substring(1);
        bool isOutput = (msg.ReadByte() & 0x01) != 0;
        byte type = msg.ReadByte();
        byte[] typeInfo = new byte[type == 0xE7 ? 8 : type == 0x22 ? 5 : 2];
        typeInfo[0] = type;
        msg.Read(typeInfo, 1, typeInfo.Length - 1);
        MySqlParameter p = cmd.Parameters.AddWithValue(name, ReadValue(msg, type));
        if (isOutput) {
          p.Direction = ParameterDirection.Output;
          outputs.Add(new KeyValuePair<MySqlParameter, byte[]>(p, typeInfo));
        }
      }
      MySqlParameter returnValue = cmd.Parameters.Add("RETURN_VALUE", MySqlDbType.Int32);
      returnValue.Direction = ParameterDirection.Output;
      using (MySqlDataReader reader = cmd.ExecuteReader()) {
        do {
          if (reader.FieldCount > 0) {
            WriteResultSet(reader);
          }
        } while (reader.NextResult());
      }
      m_out.Write((byte) 0x79);
      m_out.Write(returnValue.Value is DBNull ? 0 : Convert.ToInt32(returnValue.Value));
      foreach (KeyValuePair<MySqlParameter, byte[]> output in outputs) {
        m_out.Write((byte) 0xAC);
        m_out.Write((short) cmd.Parameters.IndexOf(output.Key));
        WriteBVarChar("@" + output.Key.ParameterName);
        m_out.Write((byte) 0x01);
        WriteTypeInfo(output.Value);
        WriteValue(output.Value, output.Key.Value);
      }
      WriteDone(0xFE, 0, 0);
    }

    private void WriteResultSet(MySqlDataReader reader) {
      byte[][] typeInfos = new byte[reader.FieldCount][];
      m_out.Write((byte) 0x81);
      m_out.Write((short) typeInfos.Length);
      for (int i = 0; i < typeInfos.Length; i++) {
        typeInfos[i] = TypeInfoOf(reader.GetFieldType(i));
        WriteTypeInfo(typeInfos[i]);
        WriteBVarChar(reader.GetName(i));
      }
      long rows = 0;
      for (; reader.Read(); rows++) {
        m_out.Write((byte) 0xD1);
        for (int i = 0; i < typeInfos.Length; i++) {
          WriteValue(typeInfos[i], reader.GetValue(i));
        }
      }
      WriteDone(0xFF, 0x10, rows);
    }

    /// <summary>
    /// Columns are described by the .NET type MariaDB reports: SByte, Byte, unsigned and 64-bit
    /// integers all become 8-byte integers, and any unmatched type, text of any length included,
    /// becomes nvarchar(4000). SQL Server instead describes each column by its declared type.
    /// </summary>
    private static byte[] TypeInfoOf(Type t) {
      switch (Type.GetTypeCode(t)) {
      case TypeCode.Boolean: return new byte[] { 0x68, 1 };
      case TypeCode.Int16: return new byte[] { 0x26, 2 };
      case TypeCode.Int32: return new byte[] { 0x26, 4 };
      case TypeCode.SByte: case TypeCode.Byte: case TypeCode.UInt16: case TypeCode.UInt32:
      case TypeCode.Int64: case TypeCode.UInt64: return new byte[] { 0x26, 8 };
      case TypeCode.Single: case TypeCode.Double: return new byte[] { 0x6D, 8 };
      case TypeCode.Decimal: return new byte[] { 0x6E, 8 };
      case TypeCode.DateTime: return new byte[] { 0x6F, 8 };
      }
      if (t == typeof(Guid)) {
        return new byte[] { 0x24, 16 };
      }
      if (t == typeof(byte[])) {
        return new byte[] { 0xA5, 0x40, 0x1F };
      }
      // Text, and whatever else as text: nvarchar(4000).
      return new byte[] { 0xE7, 0x40, 0x1F, s_collation[0], s_collation[1], s_collation[2], s_collation[3], s_collation[4] };
    }

    private static object ReadValue(BinaryReader msg, byte type) {
      if (type == 0xE7 || type == 0x22) {
        int length = type == 0x22 ? msg.ReadInt32() : msg.ReadInt16();
        if (length == -1) {
          return DBNull.Value;
        }
        byte[] bytes = msg.ReadBytes(length);
        return type == 0x22 ? (object) bytes : Encoding.Unicode.GetString(bytes);
      }
      int size = msg.ReadByte();
      switch (size == 0 ? 0 : type) {
      case 0: return DBNull.Value;
      case 0x68: return msg.ReadByte() != 0;
      case 0x24: return new Guid(msg.ReadBytes(16));
      case 0x6E: return ((long) msg.ReadInt32() << 32 | msg.ReadUInt32()) / 10000m;
      case 0x6F: return s_dateBase.AddDays(msg.ReadInt32()).AddTicks(msg.ReadUInt32() * 100000L / 3);
      }
      return size == 2 ? msg.ReadInt16() : size == 4 ? msg.ReadInt32() : size == 8 ? msg.ReadInt64() : (object) msg.ReadByte();
    }

    private void WriteValue(byte[] typeInfo, object value) {
      bool isNull = value == null || value is DBNull;
      byte type = typeInfo[0];
      if (type == 0xE7 || type == 0xA5 || type == 0x22) {
        byte[] bytes = isNull ? new byte[0] : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value));
        int length = isNull ? -1 : bytes.Length;
        if (type == 0x22) {
          m_out.Write(length);
        } else {
          m_out.Write((short) length);
        }
        m_out.Write(bytes);
        return;
      }
      m_out.Write(isNull ? (byte) 0 : typeInfo[1]);
      if (isNull) {
        return;
      }
      switch (type) {
      case 0x68: m_out.Write(Convert.ToBoolean(value)); break;
      case 0x24: m_out.Write((value is Guid ? (Guid) value : new Guid(Convert.ToString(value))).ToByteArray()); break;
      case 0x6D: m_out.Write(Convert.ToDouble(value)); break;
      case 0x6E:
        long money = (long) Math.Round(Convert.ToDecimal(value) * 10000);
        m_out.Write((int) (money >> 32));
        m_out.Write((uint) money);
        break;
      case 0x6F:
        DateTime date = Convert.ToDateTime(value);
        m_out.Write((date.Date - s_dateBase).Days);
        m_out.Write((uint) (date.TimeOfDay.Ticks * 3 / 100000));
        break;
      default:
        long n = Convert.ToInt64(value);
        if (typeInfo[1] == 1) {
          m_out.Write((byte) n);
        } else if (typeInfo[1] == 2) {
          m_out.Write((short) n);
        } else if (typeInfo[1] == 4) {
          m_out.Write((int) n);
        } else {
          m_out.Write(n);
        }
        break;
      }
    }

    /// <summary>
    /// User type 0 and the nullable flag, then the TYPE_INFO.
    /// </summary>
    private void WriteTypeInfo(byte[] typeInfo) {
      m_out.Write(0);
      m_out.Write((short) 1);
      m_out.Write(typeInfo);
    }

    private void WriteError(Exception e, byte doneToken) {
      MySqlException dbError = e as MySqlException;
      m_out.Write((byte) 0xAA);
      m_out.Write((short) (14 + 2 * e.Message.Length));
      // The number is MariaDB's own for database errors and 50000 for any other exception, and the
      // severity is always 16, so neither matches what SQL Server would raise for the same
      // failure.
      m_out.Write(dbError != null ? dbError.Number : 50000);
      m_out.Write(new byte[] { 1, 16 });
      m_out.Write((short) e.Message.Length);
      m_out.Write(Encoding.Unicode.GetBytes(e.Message));
      m_out.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
      if (dbError != null && dbError.ErrorCode == MySqlErrorCode.LockDeadlock && m_tx != null) {
        // MariaDB has rolled back its deadlock victim's whole transaction, as SQL Server does: say so.
        m_tx.Dispose();
        m_tx = null;
        WriteEnvChange(10, new byte[0], s_txDescriptor);
      }
      WriteDone(doneToken, 0x0002, 0);
    }

    private void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue) {
      m_out.Write((byte) 0xE3);
      m_out.Write((short) (3 + newValue.Length + oldValue.Length));
      m_out.Write(type);
      m_out.Write((byte) newValue.Length);
      m_out.Write(newValue);
      m_out.Write((byte) oldValue.Length);
      m_out.Write(oldValue);
    }

    private void WriteDone(byte token, short status, long rows) {
      m_out.Write(token);
      m_out.Write(status);
      m_out.Write((short) 0);
      m_out.Write(rows);
    }

    private void WriteBVarChar(string s) {
      m_out.Write((byte) s.Length);
      m_out.Write(Encoding.Unicode.GetBytes(s));
    }

    private BinaryReader ReadMessage(out byte type) {
      MemoryStream body = new MemoryStream();
      byte[] header = new byte[8];
      type = 0;
      do {
        if (!ReadFully(header)) {
          return null;
        }
        byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
        if (!ReadFully(data)) {
          return null;
        }
        body.Write(data, 0, data.Length);
      } while ((header[1] & 0x01) == 0);
      type = header[0];
      body.Position = 0;
      return new BinaryReader(body, Encoding.Unicode);
    }

    private bool ReadFully(byte[] buffer) {
      for (int read = 0, n; read < buffer.Length; read += n) {
        if ((n = m_stream.Read(buffer, read, buffer.Length - read)) == 0) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Sends the answer in reply packets of at most 4096 bytes.
    /// </summary>
    private void Send() {
      byte[] data = ((MemoryStream) m_out.BaseStream).ToArray();
      int offset = 0;
      byte packet = 1;
      do {
        int size = Math.Min(4088, data.Length - offset);
        bool isLast = offset + size == data.Length;
        m_stream.Write(new byte[] { 4, (byte) (isLast ? 1 : 0), (byte) ((size + 8) >> 8), (byte) (size + 8), 0, 0, packet++, 0 }, 0, 8);
        m_stream.Write(data, offset, size);
        offset += size;
      } while (offset < data.Length);
    }
  }
}
