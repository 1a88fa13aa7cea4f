// Imports three products, queries a panel, notifies a click and a payment, and prints what the
// cluster recorded. Usage: dotnet run --project example [-- CLUSTER_URL] (default localhost:35810).
using Valnovo.ESales.Connector;

string url = args.Length > 0 ? args[0] : "localhost:35810";
var connector = OnPremConnector.GetOrCreate(url);
connector.ImportProducts(System.IO.Path.Combine(AppContext.BaseDirectory, "products.xml"), "example");

var session = connector.Session("example-session", "customer-1", "SE");
var content = session.Panel("/product-list").RetrieveContent(new Dictionary<string, string> { { "window_last", "2" } });
var products = content.ResultAsProducts().List;
foreach (var product in products)
{
    Console.WriteLine(product.Attributes["product_key"] + " " + product.Attributes["title"] + " (ticket " + product.Ticket + ")");
}

session.NotifyClick(products[0].Ticket);
var order = new Order();
order.AddProduct("p1").PutQuantity(2).PutUnitSellingPrice(49.90);
session.NotifyPayment(order);
session.End();

Console.WriteLine(connector.LatestNotifications());
