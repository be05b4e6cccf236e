using System;
using System.Data;
using AlraVia.SqlTx;

namespace OrdersExample {

  public class OrderSystem : BusinessComponent {
    public OrderSystem(string connString) : base(connString) {
    }

    /// <summary>
    /// Adds each amount as an order; all of them commit together, or none does.
    /// </summary>
    [RequireTransaction]
    public int[] PlaceOrder(string customer, decimal[] amounts) {
      OrderData data = new OrderData();
      int[] ids = new int[amounts.Length];
      for (int i = 0; i < amounts.Length; i++) {
        ids[i] = data.AddOrder(customer, amounts[i]);
      }
      return ids;
    }

    public DataSet ListOrders(string customer) {
      OrderData data = new OrderData();
      return data.GetOrders(customer);
    }
  }
}
