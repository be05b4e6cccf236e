/*
 * A context attribute that decides which context a transactional object joins and also serves as
 * that context's property, holding the shared TxCtx. An object created inside such a context joins
 * it and shares its TxCtx, unless its class carries RequireNewTransactionAttribute.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Messaging;

namespace AlraVia.SqlTx {
  [AttributeUsage(AttributeTargets.Class)]
  sealed internal class TransactionalObjectAttribute : ContextAttribute, IContributeObjectSink {
    internal const string PropertyName = "AlraVia.SqlTx.SqlTxAspect";

    private TxCtx m_txctx = null;

    public TransactionalObjectAttribute() : base(PropertyName) {
    }

    public override bool IsContextOK (Context ctx, IConstructionCallMessage ccm) {
      if (Attribute.GetCustomAttribute(ccm.ActivationType, typeof(RequireNewTransactionAttribute)) != null) {
        return false;
      }
      return (ctx.GetProperty(PropertyName) != null);
    }

    public override void GetPropertiesForNewContext(IConstructionCallMessage ccm) {
      // The attribute instance itself becomes the context property, which is what
      // TransactionSupport looks up under PropertyName.
      ccm.ContextProperties.Add(this);
    }

    public IMessageSink GetObjectSink (MarshalByRefObject o, IMessageSink next) {
      return new SqlTxAspect(o, next, m_txctx);
    }

    internal TxCtx TxCtx {
      get {
        return m_txctx;
      }
      set {
        m_txctx = value;
      }
    }
  }
}
