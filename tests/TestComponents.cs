using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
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

    /// <summary>
    /// SqlClient refuses a date before 1753 before it sends the call, so ExecuteReader throws before any
    /// reader owns the connection.
    /// </summary>
    public void ReadWithDate(DateTime date) {
      SqlCommand cmd = CreateStoredProcCmd("GetOrders");
      CreateParameterWithValue(cmd, "@Date", date);
      GetReader(cmd).Close();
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
    /// <summary>
    /// While set, ReadThenAdd waits between its read and its add until the other caller has read too.
    /// </summary>
    internal static Barrier s_bothRead;

    public TestOrders(string connString) : base(connString) {
    }

    /// <summary>
    /// A serializable read locks the customer's orders against adds, so two callers that have both read
    /// deadlock when they add; the victim takes its error as a refusal and returns, so its method commits.
    /// </summary>
    [RequireTransaction]
    public bool ReadThenAdd(string customer) {
      OrderData data = new OrderData();
      data.GetOrders(customer);
      if (s_bothRead != null) {
        s_bothRead.SignalAndWait(TimeSpan.FromSeconds(30));
      }
      try {
        data.AddOrder(customer, 1m);
        return true;
      } catch (SqlException) {
        return false;
      }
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

    public void ReadWithDate(DateTime date) {
      OrderReader reader = new OrderReader();
      reader.ReadWithDate(date);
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
