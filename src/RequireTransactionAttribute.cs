/*
 * A method marker read by SqlTxAspect. Calling a marked method turns on the context's transaction
 * at the given isolation level, which is Serializable by default.
 */
using System;
using System.Data;
using System.Runtime.Remoting.Contexts;

namespace AlraVia.SqlTx {

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class RequireTransactionAttribute : Attribute {
    IsolationLevel m_isolationLevel;

    public RequireTransactionAttribute() {
      m_isolationLevel = IsolationLevel.Serializable;
    }
    public RequireTransactionAttribute(IsolationLevel il) {
      m_isolationLevel = il;
    }

    public IsolationLevel IsolationLevel {
      get { return m_isolationLevel; }
    }
  }
}
