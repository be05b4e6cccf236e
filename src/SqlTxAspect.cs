/*
 * A message sink that TransactionalObjectAttribute places in front of objects in a transactional
 * context, wrapping each synchronous call. Before the call, it looks for
 * RequireTransactionAttribute on the target method; if the attribute is present, it switches on
 * UseTx and sets the isolation level in the TxCtx it holds. After a marked call, it commits when
 * the return message carries no exception and rolls back otherwise, then closes the connection.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting;
using System.Data;

namespace AlraVia.SqlTx {

  internal class SqlTxAspect : IMessageSink {
    private IMessageSink m_next;
    private TxCtx m_txctx;

    internal SqlTxAspect(MarshalByRefObject o, IMessageSink next, TxCtx txctx) {
      m_next = next;
      m_txctx = txctx;
    }

    public IMessageSink NextSink {
      get { return m_next; }
    }

    public IMessage SyncProcessMessage(IMessage msg) {
      bool preprocessed = PreProcess(msg);
      IMessage msgReturn = m_next.SyncProcessMessage(msg);
      if (preprocessed) {
        PostProcess(msg, msgReturn);
      }
      return msgReturn;
    }

    /// <summary>
    /// Only synchronous calls are supported; any asynchronous call fails.
    /// </summary>
    public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink) {
      throw new InvalidOperationException();
    }

    private bool PreProcess(IMessage msg) {
      IMethodMessage methodMsg = msg as IMethodMessage;
      if (methodMsg == null) {
        return false;
      }
      RequireTransactionAttribute attr;
      attr = Attribute.GetCustomAttribute(methodMsg.MethodBase, typeof(RequireTransactionAttribute))
        as RequireTransactionAttribute;
      bool isTransacted = (attr != null);
      if (isTransacted) {
        m_txctx.UseTx = true;
        m_txctx.IsolationLevel = attr.IsolationLevel;
      }
      return isTransacted;
    }

    private void PostProcess(IMessage msg, IMessage msgReturn) {
      IMethodReturnMessage methodMsg = msgReturn as IMethodReturnMessage;
      if (methodMsg == null) {
        return;
      }
      m_txctx.Close(methodMsg.Exception == null);
    }
  }
}
