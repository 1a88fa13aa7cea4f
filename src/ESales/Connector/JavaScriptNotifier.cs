/*
 * Sends notifications straight to the cluster held by a Connector. Each one is an argument map
 * sent to a path made from the root path with the given type as its child. The class only has
 * static methods, because its constructor is private. The overloads differ in which arguments they
 * put in the map, and NotifyWithProperties also passes a customer key and market as a separate
 * property map.
 */
using System;

namespace Valnovo.ESales.Connector {
public class JavaScriptNotifier {
  private JavaScriptNotifier() {
  }

  /// <summary>
  /// This method is deprecated due to severe security issues.
  /// It is strongly recommended not to allow client side property notifications, these should be made server side.
  /// </summary>
  [Obsolete("This method is deprecated due to severe security issues. It is strongly recommended not to allow client side property notifications, these should be made server side.")]
  public static void Notify(Connector connector, string sessionKey, string id, string type, string ticket, string propertyName, string propertyValue, string productKey, string rating) {
    var args = new ArgMap();
    args["id"] = id;
    args["ticket"] = ticket;
    args["name"] = propertyName;
    args["value"] = propertyValue;
    args["product_key"] = productKey;
    args["rating"] = rating;
    args["session_key"] = sessionKey;

    // Null here means the notification carries no property map.
    connector._cluster.Notify(Path.Root.Child(type).ToString(), args, null);
  }

  public static void Notify(Connector connector, string sessionKey, string id, string type, string ticket, string productKey, string rating) {
    var args = new ArgMap();
    args["id"] = id;
    args["ticket"] = ticket;
    args["product_key"] = productKey;
    args["rating"] = rating;
    args["session_key"] = sessionKey;

    connector._cluster.Notify(Path.Root.Child(type).ToString(), args, null);
  }

  /// <summary>
  /// The customer key and market go into the property map under "eSales-" names rather than among
  /// the arguments.
  /// </summary>
  public static void NotifyWithProperties(Connector connector, string sessionKey, string customerKey, string market, string id, string type, string ticket, string productKey, string rating) {
    var args = new ArgMap();
    args["id"] = id;
    args["ticket"] = ticket;
    args["product_key"] = productKey;
    args["rating"] = rating;
    args["session_key"] = sessionKey;

    var properties = new ArgMap();
    properties["eSales-customer_key"] = customerKey;
    properties["eSales-market"] = market;

    connector._cluster.Notify(Path.Root.Child(type).ToString(), args, properties);
  }
}
}
