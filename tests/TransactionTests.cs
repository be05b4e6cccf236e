/*
 * The tests run OrderSystem and the test components against the server named by SQLTX_CONNECTION
 * and judge each outcome only by rows that Committed can see afterwards. Each test makes a fresh
 * customer name, so its counts cover only its own orders, even against a database that keeps
 * earlier runs' rows. Amounts of 0 are used wherever a stored procedure call must fail and force
 * the surrounding transaction, if any, to roll back.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Threading;
using OrdersExample;
using Xunit;

namespace AlraVia.SqlTx.Tests {

  public class TransactionTests {
    private static readonly string s_connString = Environment.GetEnvironmentVariable("SQLTX_CONNECTION")
      ?? "Server=127.0.0.1,1433;User ID=sa;Password=sa";

    private static string NewCustomer() {
      return "Test " + Guid.NewGuid();
    }

    /// <summary>
    /// Reads on a connection of its own, so that only committed rows are seen.
    /// </summary>
    private static DataRowCollection Committed(string customer) {
      OrderSystem system = new OrderSystem(s_connString + ";Pooling=false");
      return system.ListOrders(customer).Tables["Orders"].Rows;
    }

    [Fact]
    public void TransactedMethodCommitsAllItsProcedures() {
      string customer = NewCustomer();
      OrderSystem system = new OrderSystem(s_connString);
      int[] ids = system.PlaceOrder(customer, new decimal[] { 5m, 6.25m });
      DataRowCollection rows = Committed(customer);
      Assert.Equal(2, rows.Count);
      Assert.Equal(ids[0], rows[0]["OrderId"]);
      Assert.Equal(ids[1], rows[1]["OrderId"]);
      Assert.Equal(6.25m, rows[1]["Amount"]);
    }

    [Fact]
    public void TransactedMethodThatThrowsRollsBackAll() {
      string customer = NewCustomer();
      OrderSystem system = new OrderSystem(s_connString);
      // The first amount adds a row before the 0 makes AddOrder fail, so the empty check below
      // proves that row was rolled back too.
      ApplicationException e = Assert.Throws<ApplicationException>(() => system.PlaceOrder(customer, new decimal[] { 5m, 0m }));
      Assert.StartsWith("AddOrder - stored procedure returned error flag", e.Message);
      Assert.Contains("@Customer : " + customer, e.Message);
      Assert.Contains("@Amount : 0", e.Message);
      Assert.Empty(Committed(customer));
    }

    [Fact]
    public void FailedCommitLeavesTheNextTransactionFresh() {
      string customer = NewCustomer();
      TestOrders[] orders = { new TestOrders(s_connString), new TestOrders(s_connString) };
      Exception[] failures = new Exception[2];
      // The barrier holds both ReadThenAdd calls until each has read, which forces the deadlock.
      // It is cleared before the second round, so those calls run without waiting.
      TestOrders.s_bothRead = new Barrier(2);
      Thread other = new Thread(() => failures[1] = Record.Exception(() => orders[1].ReadThenAdd(customer)));
      other.Start();
      failures[0] = Record.Exception(() => orders[0].ReadThenAdd(customer));
      other.Join();
      TestOrders.s_bothRead = null;
      // MariaDB rolled its deadlock victim back, so the victim's commit fails and only the other's order stands.
      Assert.Single(failures, f => f is InvalidOperationException);
      Assert.Equal(1, Committed(customer).Count);
      foreach (TestOrders each in orders) {
        // After the failed commit, each component starts a new transaction and adds one order: 1
        // earlier row plus 2 gives 3.
        Assert.True(each.ReadThenAdd(customer));
      }
      Assert.Equal(3, Committed(customer).Count);
    }

    [Fact]
    public void WithoutTransactionEachCallStandsAlone() {
      string customer = NewCustomer();
      TestOrders orders = new TestOrders(s_connString);
      // Without a transaction, the 5 commits on its own before the 0 fails, leaving exactly one
      // row.
      Assert.Throws<ApplicationException>(() => orders.AddEach(customer, new decimal[] { 5m, 0m }));
      Assert.Equal(1, Committed(customer).Count);
    }

    [Fact]
    public void ReaderWorksOnlyOutsideTransaction() {
      string customer = NewCustomer();
      TestOrders orders = new TestOrders(s_connString);
      orders.AddEach(customer, new decimal[] { 5m, 6m });
      Assert.Equal(2, orders.CountByReader(customer));
      ApplicationException e = Assert.Throws<ApplicationException>(() => orders.CountByReaderInTransaction(customer));
      Assert.Equal("DataReader is not compatible with transactional components", e.Message);
      // The transacted call has ended, so plain calls work again.
      Assert.Equal(2, orders.CountByReader(customer));
      // A reader that fails before it exists gives its connection back, so the pool's only one serves again.
      TestOrders single = new TestOrders(s_connString + ";Max Pool Size=1");
      // DateTime.MinValue is before 1753, so the call fails before it is sent. With a pool of one
      // connection, the count below works only if that failure released the connection.
      Assert.Throws<SqlTypeException>(() => single.ReadWithDate(DateTime.MinValue));
      Assert.Equal(2, single.CountByReader(customer));
    }

    [Fact]
    public void ComponentsMadeInsideJoinTheContext() {
      string customer = NewCustomer();
      TestOrders orders = new TestOrders(s_connString);
      Assert.Throws<InvalidOperationException>(() => orders.AddNestedThenFail(customer));
      Assert.Empty(Committed(customer));
      // An OrderData made outside any business component has no context to run in.
      Assert.Throws<MissingTransactionContextException>(() => {
        OrderData data = new OrderData();
        data.AddOrder(customer, 1m);
      });
    }

    [Fact]
    public void RequireNewTransactionCommitsOnItsOwn() {
      string customer = NewCustomer();
      TestOrders orders = new TestOrders(s_connString);
      // The audit's 2 commits in its own new transaction, while the outer method's 1 is rolled
      // back by the exception, so one row of 2 remains.
      Assert.Throws<InvalidOperationException>(() => orders.AuditThenFail(customer, s_connString));
      DataRowCollection rows = Committed(customer);
      Assert.Equal(1, rows.Count);
      Assert.Equal(2m, rows[0]["Amount"]);
    }

    [Fact]
    public void TransactionRunsAtTheMethodsIsolationLevel() {
      string customer = NewCustomer();
      TestOrders orders = new TestOrders(s_connString);
      // Only read uncommitted sees the caller's order before it commits.
      Assert.Equal(1, orders.AddThenCountElsewhere(customer, s_connString));
    }
  }
}
