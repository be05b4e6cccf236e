/*
 * Provides static access to the TxCtx stored on the TransactionalObjectAttribute property of the
 * calling thread's current remoting context.
 */
using System;
using System.Threading;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Contexts;

namespace AlraVia.SqlTx {

  internal class TransactionSupport {

    private static TransactionalObjectAttribute CurrentTxContext {
      get {
        TransactionalObjectAttribute context = Thread.CurrentContext.GetProperty(TransactionalObjectAttribute.PropertyName) as TransactionalObjectAttribute;
        if (context == null) {
          throw new MissingTransactionContextException();
        }
        return context;
      }
    }

    internal static TxCtx TxCtx {
      get {
        return CurrentTxContext.TxCtx;
      }
      // A context's TxCtx can be set only once, so a second BusinessComponent constructed with a
      // connection string in the same context throws.
      set {
        TransactionalObjectAttribute context = CurrentTxContext;
        if (context.TxCtx != null) {
          throw new ApplicationException("TxCtx already set");
        }
        context.TxCtx = value;
      }
    }

    /// <summary>
    /// Throws when the property is missing (through CurrentTxContext) or when its TxCtx is still
    /// null.
    /// </summary>
    internal static void AssertContext() {
      if (TxCtx == null) {
        throw new MissingTransactionContextException();
      }
    }
  }
}
