/*
 * Base class for data-access components that run stored procedures on the connection and
 * transaction of the current context's TxCtx. A subclass builds a command with CreateStoredProcCmd
 * and the parameter helpers, then executes it with Run, FillDataSet or GetReader. The WithCheck
 * variants also demand a return value of 1. Run and FillDataSet attach the shared connection and
 * transaction only for the duration of the call.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Remoting.Contexts;

namespace AlraVia.SqlTx {

  public abstract class DataComponent : ContextBoundObject {
    #region Constructors
    /// <summary>
    /// Fails with MissingTransactionContextException unless the current context's TxCtx has already
    /// been set, for example by a BusinessComponent constructor.
    /// </summary>
    protected DataComponent() {
      TransactionSupport.AssertContext();
    }
    #endregion

    #region Stored Procedure Helper Methods
    protected void RunWithCheck(SqlCommand cmd) {
      Run(cmd);
      if (1 != (int) cmd.Parameters[0].Value) {
        throw CreateSanityCheckException(cmd);
      }
    }

    /// <summary>
    /// Accessing Connection opens it on first use and begins the transaction when UseTx is set.
    /// CloseConnection closes the connection only outside a transaction, so commands inside a
    /// marked method share one open connection until SqlTxAspect ends it.
    /// </summary>
    protected void Run(SqlCommand cmd) {
      TxCtx txContext = TransactionSupport.TxCtx;
      try {
        cmd.Connection = txContext.Connection;
        cmd.Transaction = txContext.Transaction;
        cmd.ExecuteNonQuery();
      } finally {
        cmd.Transaction = null;
        cmd.Connection = null;
        txContext.CloseConnection();
      }
    }

    /// <summary>
    /// The fill has already happened by the time the check throws.
    /// </summary>
    protected void FillDataSetWithCheck(SqlCommand cmd, DataSet dataSet, string srcTable) {
      FillDataSet(cmd, dataSet, srcTable);
      if (1 != (int) cmd.Parameters[0].Value) {
        throw CreateSanityCheckException(cmd);
      }
    }

    protected void FillDataSet(SqlCommand cmd, DataSet dataSet, string srcTable) {
      TxCtx txContext = TransactionSupport.TxCtx;
      try {
        cmd.Connection = txContext.Connection;
        cmd.Transaction = txContext.Transaction;
        using (SqlDataAdapter adapter = new SqlDataAdapter(cmd)) {
          adapter.Fill(dataSet, srcTable);
        }
      } finally {
        cmd.Transaction = null;
        cmd.Connection = null;
        txContext.CloseConnection();
      }
    }

    /// <summary>
    /// ReaderConnection throws inside a transaction or while the shared connection is open, and
    /// otherwise returns a freshly opened clone. CommandBehavior.CloseConnection ties the clone to
    /// the reader, so the caller must close the reader to release it.
    /// </summary>
    protected SqlDataReader GetReader(SqlCommand cmd) {
      TxCtx txContext = TransactionSupport.TxCtx;
      cmd.Connection = txContext.ReaderConnection;
      try {
        return cmd.ExecuteReader(CommandBehavior.CloseConnection);
      } catch {
        // No reader owns the cloned connection yet, so close it here.
        cmd.Connection.Close();
        throw;
      }
    }

    /// <summary>
    /// The message holds the command text, the error-flag note, then one indented 'name : value'
    /// line per parameter, including return and output values.
    /// </summary>
    private ApplicationException CreateSanityCheckException(SqlCommand cmd) {
      StringBuilder builder = new StringBuilder();
      builder.Append(cmd.CommandText);
      builder.Append(" - stored procedure returned error flag");
      foreach (SqlParameter p in cmd.Parameters) {
        builder.Append("\n  ");
        builder.Append(p.ParameterName);
        builder.Append(" : ");
        builder.Append(p.Value.ToString());
      }
      return new ApplicationException(builder.ToString());
    }

    #endregion

    #region Static Create & Initializer Methods

    #region Stored Procedure Creation Methods
    protected static SqlCommand CreateStoredProcCmd(string procName) {
      SqlCommand cmd = new SqlCommand(procName);
      cmd.CommandType = CommandType.StoredProcedure;
      SqlParameter p = new SqlParameter("@RETURN_VALUE", SqlDbType.Int);
      p.Direction = ParameterDirection.ReturnValue;
      cmd.Parameters.Add(p);
      return cmd;
    }
    #endregion

    #region Parameter Creation Methods
    protected static SqlParameter CreateParameterWithValue(SqlCommand cmd, string name, int value) {
      SqlParameter p = new SqlParameter(name, SqlDbType.Int);
      p.Value = value;
      cmd.Parameters.Add(p);
      return p;
    }

    public static SqlParameter CreateParameterWithValue(SqlCommand cmd, string name, DateTime value) {
      SqlParameter p = new SqlParameter(name, SqlDbType.DateTime);
      p.Value = value;
      cmd.Parameters.Add(p);
      return p;
    }

    protected static SqlParameter CreateParameterWithValue(SqlCommand cmd, string name, bool value) {
      SqlParameter p = new SqlParameter(name, SqlDbType.Bit);
      p.Value = value;
      cmd.Parameters.Add(p);
      return p;
    }

    /// <summary>
    /// A decimal is sent as SQL Server money.
    /// </summary>
    protected static SqlParameter CreateParameterWithValue(SqlCommand cmd, string name, decimal value) {
      SqlParameter p = new SqlParameter(name, SqlDbType.Money);
      p.Value = value;
      cmd.Parameters.Add(p);
      return p;
    }

    protected static SqlParameter CreateParameterWithValue(SqlCommand cmd, string name, short value) {
      SqlParameter p = new SqlParameter(name, SqlDbType.SmallInt);
      p.Value = value;
      cmd.Parameters.Add(p);
      return p;
    }

    /// <summary>
    /// The size comes from the array, so value must not be null.
    /// </summary>
    protected static SqlParameter CreateParameterWithValue(SqlCommand cmd, string name, byte[] value) {
      SqlParameter p = new SqlParameter(name, SqlDbType.Image, value.Length);
      p.Value = value;
      cmd.Parameters.Add(p);
      return p;
    }

    protected static SqlParameter CreateParameterWithValue(SqlCommand cmd, string name, Guid value) {
      SqlParameter p = new SqlParameter(name, SqlDbType.UniqueIdentifier);
      p.Value = value;
      cmd.Parameters.Add(p);
      return p;
    }

    /// <summary>
    /// The size is the string length with a floor of 1: 'abc' gives 3, and an empty string gives 1
    /// rather than 0. Since Length is read, value must not be null.
    /// </summary>
    protected static SqlParameter CreateParameterWithValue(SqlCommand cmd, string name, string value) {
      SqlParameter p = new SqlParameter(name, SqlDbType.NVarChar, Math.Max(1, value.Length));
      p.Value = value;
      cmd.Parameters.Add(p);
      return p;
    }
    #endregion

    #region Return Value Creation Methods
    /// <summary>
    /// These are output parameters: read p.Value after Run or FillDataSet has executed the command.
    /// </summary>
    protected static SqlParameter CreateIntReturnValue(SqlCommand cmd, string name) {
      SqlParameter p = new SqlParameter(name, SqlDbType.Int);
      p.Direction = ParameterDirection.Output;
      cmd.Parameters.Add(p);
      return p;
    }

    protected static SqlParameter CreateShortReturnValue(SqlCommand cmd, string name) {
      SqlParameter p = new SqlParameter(name, SqlDbType.SmallInt);
      p.Direction = ParameterDirection.Output;
      cmd.Parameters.Add(p);
      return p;
    }

    protected static SqlParameter CreateMoneyReturnValue(SqlCommand cmd, string name) {
      SqlParameter p = new SqlParameter(name, SqlDbType.Money);
      p.Direction = ParameterDirection.Output;
      cmd.Parameters.Add(p);
      return p;
    }

    protected static SqlParameter CreateBoolReturnValue(SqlCommand cmd, string name) {
      SqlParameter p = new SqlParameter(name, SqlDbType.Bit);
      p.Direction = ParameterDirection.Output;
      cmd.Parameters.Add(p);
      return p;
    }

    protected static SqlParameter CreateDateTimeReturnValue(SqlCommand cmd, string name) {
      SqlParameter p = new SqlParameter(name, SqlDbType.DateTime);
      p.Direction = ParameterDirection.Output;
      cmd.Parameters.Add(p);
      return p;
    }

    protected static SqlParameter CreateGuidReturnValue(SqlCommand cmd, string name) {
      SqlParameter p = new SqlParameter(name, SqlDbType.UniqueIdentifier);
      p.Direction = ParameterDirection.Output;
      cmd.Parameters.Add(p);
      return p;
    }

    /// <summary>
    /// size sets the NVarChar length of the output and must be passed in, since there is no value
    /// to take it from.
    /// </summary>
    protected static SqlParameter CreateStringReturnValue(SqlCommand cmd, string name, int size) {
      SqlParameter p = new SqlParameter(name, SqlDbType.NVarChar, size);
      p.Direction = ParameterDirection.Output;
      cmd.Parameters.Add(p);
      return p;
    }
    #endregion

    #endregion

  }

}
