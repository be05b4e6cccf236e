using System;
using System.Data;

namespace OrdersExample {

  public class Program {
    public static void Main(string[] args) {
      // Each run has a customer of its own, so that it lists only its own orders.
      string customer = "Customer " + DateTime.Now.Ticks;
      OrderSystem orders = new OrderSystem(args[0]);
      int[] ids = orders.PlaceOrder(customer, new decimal[] { 12.50m, 7.25m });
      Console.WriteLine("Committed orders " + ids[0] + " and " + ids[1]);
      try {
        orders.PlaceOrder(customer, new decimal[] { 3m, 0m });
      } catch (ApplicationException e) {
        Console.WriteLine("Rolled back: " + e.Message);
      }
      foreach (DataRow row in orders.ListOrders(customer).Tables["Orders"].Rows) {
        Console.WriteLine(row["OrderId"] + "  " + row["Customer"] + "  " + row["Amount"]);
      }
    }
  }
}
