using System;
using System.Data;
using System.Data.SqlClient;
using OrdersExample;

namespace AlraVia.SqlTx.Tests {

  public class OrderReader : DataComponent {
    public int Count(string customer) {
      SqlCommand cmd = CreateStoredProcCmd("GetOrders");
      CreateParameterWithValue(cmd, "@Customer", customer);
      int count = 0;
      using (SqlDataReader reader = GetReader(cmd)) {
        while (reader.Read()) {
          count++;
        }
      }
      return count;
    }
  }

  /// <summary>
  /// Made inside another business component, it joins that component's context.
  /// </summary>
  public class NestedOrders : BusinessComponent {
    public void Add(string customer, decimal amount) {
      OrderData data = new OrderData();
      data.AddOrder(customer, amount);
    }
  }

  [RequireNewTransaction]
  public class OwnTransactionOrders : BusinessComponent {
    public OwnTransactionOrders(string connString) : base(connString) {
    }

    [RequireTransaction(IsolationLevel.ReadUncommitted)]
    public int CountUncommitted(string customer) {
      OrderData data = new OrderData();
      return data.GetOrders(customer).Tables["Orders"].Rows.Count;
    }

    [RequireTransaction]
    public void Add(string customer, decimal amount) {
      OrderData data = new OrderData();
      data.AddOrder(customer, amount);
    }
  }

  public class TestOrders : BusinessComponent {
    public TestOrders(string connString) : base(connString) {
    }

    public void AddEach(string customer, decimal[] amounts) {
      OrderData data = new OrderData();
      foreach (decimal amount in amounts) {
        data.AddOrder(customer, amount);
      }
    }

    public int CountByReader(string customer) {
      OrderReader reader = new OrderReader();
      return reader.Count(customer);
    }

    [RequireTransaction]
    public int CountByReaderInTransaction(string customer) {
      return CountByReader(customer);
    }

    [RequireTransaction]
    public void AddNestedThenFail(string customer) {
      NestedOrders nested = new NestedOrders();
      nested.Add(customer, 1m);
      throw new InvalidOperationException();
    }

    [RequireTransaction]
    public void AuditThenFail(string customer, string connString) {
      OwnTransactionOrders audit = new OwnTransactionOrders(connString);
      audit.Add(customer, 2m);
      AddEach(customer, new decimal[] { 1m });
      throw new InvalidOperationException();
    }

    [RequireTransaction]
    public int AddThenCountElsewhere(string customer, string connString) {
      AddEach(customer, new decimal[] { 1m });
      OwnTransactionOrders other = new OwnTransactionOrders(connString);
      return other.CountUncommitted(customer);
    }
  }
}
