/*
 * A class marker that forces each instance into a new context rather than the caller's.
 */
using System;
using System.Runtime.Remoting.Contexts;

namespace AlraVia.SqlTx {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class RequireNewTransactionAttribute : Attribute {
    public RequireNewTransactionAttribute() {
    }

  }
}
