using System;
using System.Data;
using System.Data.SqlClient;
using AlraVia.SqlTx;

namespace OrdersExample {

  /// <summary>
  /// Runs the procedures of schema.sql in the transaction context of the business component that made it.
  /// </summary>
  public class OrderData : DataComponent {
    public int AddOrder(string customer, decimal amount) {
      SqlCommand cmd = CreateStoredProcCmd("AddOrder");
      CreateParameterWithValue(cmd, "@Customer", customer);
      CreateParameterWithValue(cmd, "@Amount", amount);
      SqlParameter orderId = CreateIntReturnValue(cmd, "@OrderId");
      RunWithCheck(cmd);
      return (int) orderId.Value;
    }

    public DataSet GetOrders(string customer) {
      SqlCommand cmd = CreateStoredProcCmd("GetOrders");
      CreateParameterWithValue(cmd, "@Customer", customer);
      DataSet orders = new DataSet();
      FillDataSetWithCheck(cmd, orders, "Orders");
      return orders;
    }
  }
}
