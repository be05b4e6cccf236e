/*
 * Holds one SqlConnection per context and, while UseTx is on, one SqlTransaction. Commands obtain
 * the connection lazily through Connection. SqlTxAspect sets UseTx before a marked method runs and
 * calls Close afterwards to commit or roll back and reset the state.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace AlraVia.SqlTx {

  internal class TxCtx {
    private SqlConnection m_conn;
    private SqlTransaction m_tx;
    private bool m_useTx;
    private IsolationLevel m_isoLevel;

    internal TxCtx(string connstring) {
      m_conn = new SqlConnection(connstring);
      m_useTx = false;
      m_isoLevel = IsolationLevel.Serializable;
    }

    public SqlConnection Connection {
      get {
        // A transaction is begun only at the moment the connection is opened here, so UseTx and
        // IsolationLevel must be set before the first access within the call.
        if (m_conn.State != ConnectionState.Open) {
          m_conn.Open();
          if (m_useTx) {
            m_tx = m_conn.BeginTransaction(m_isoLevel);
          }
        }
        return m_conn; 
      }
    }

    public SqlConnection ReaderConnection {
      get {
        if (m_useTx || m_conn.State == ConnectionState.Open) {
          throw new ApplicationException("DataReader is not compatible with transactional components");
        }
        // The clone is a separate connection with the same connection string, owned by the caller.
        ICloneable p = m_conn;
        SqlConnection conn = p.Clone() as SqlConnection;
        conn.Open();
        return conn;
      }
    }

    public void CloseConnection() {
      // Inside a transaction the connection stays open, so later commands join the same
      // transaction.
      if (!m_useTx && m_conn.State == ConnectionState.Open) {
        m_conn.Close();
      }
    }

    public bool IsConnected {
      get { return (m_conn.State == ConnectionState.Open); }
    }

    public SqlTransaction Transaction {
      get { return m_tx; }
    }

    public bool UseTx {
      get { return m_useTx; }
      set {
	// Once UseTx is on, only Close can turn it off.
	if (m_useTx && !value) {
	  throw new ArgumentException("Can't cancel transaction");
	}
        m_useTx = value;
      }
    }

    public IsolationLevel IsolationLevel {
      get { return m_isoLevel; }
      set { m_isoLevel = value; }
    }

    public void Close(bool shouldCommit) {
      try {
        if (m_tx != null) {
          try {
            if (shouldCommit) {
              m_tx.Commit();
            } else {
              m_tx.Rollback();
            }
          } finally {
            m_tx.Dispose();   //safe to dispose even after commit/rollback, or when either threw
            m_tx = null;
          }
        }
      } finally {
        if (m_conn.State == ConnectionState.Open) {
          m_conn.Close();
        }
        // This resets the context so that the next marked call starts a fresh transaction, even when
        // the commit or rollback threw.
        m_useTx = false;
      }
    }
  }
}
