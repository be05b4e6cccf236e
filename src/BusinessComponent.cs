using System;
using System.Data.SqlClient;
using System.Runtime.Remoting.Contexts;

namespace AlraVia.SqlTx {

  [TransactionalObject]
  public abstract class BusinessComponent : ContextBoundObject {
    protected BusinessComponent(string connString) {
      // Standalone use of a business component
      // assign the tx context
      TransactionSupport.TxCtx = new TxCtx(connString);
    }

    /// <summary>
    /// Nested components join the caller's context, so the context must already carry a TxCtx.
    /// </summary>
    protected BusinessComponent() {
      TransactionSupport.AssertContext();
    }
  }

}
