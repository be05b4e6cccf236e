/*
 * Raised by TransactionSupport when the current remoting context has no
 * TransactionalObjectAttribute property or that property holds no TxCtx. The protected constructor
 * supports serialization.
 */
using System;
using System.Runtime.Serialization;

namespace AlraVia.SqlTx {

  [Serializable()]
  public class MissingTransactionContextException : ApplicationException {
    public MissingTransactionContextException() : base() {}
    public MissingTransactionContextException(string message) : base(message) {}
    public MissingTransactionContextException(string message, Exception innerException) : base(message, innerException) {}
    protected MissingTransactionContextException(SerializationInfo info, StreamingContext context) : base(info, context) {}
  }
}
