using System;
using System.IO;
using Valnovo.Util;
using Valnovo.Util.Collection;
using Valnovo.Util.Java;
using Valnovo.Util.String;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector
{
    /// <summary>An eSales session.</summary>
    public class Session : LRU<string, Session>.Node<string>
    {
        /// <summary>
        /// Header names sent with every notification so the cluster can attribute it to a customer
        /// and market.
        /// </summary>
        internal const string CustomerKeyHeaderName = "eSales-customer_key";
        internal const string MarketHeaderName = "eSales-market";
        internal const string PropertyCustomerKey = "customer_key";
        internal const string PropertyMarket = "market";

        private readonly string _key;
        private readonly Cluster _cluster;
        private bool _ended;

        public override void Release()
        {
        }

        public override string Key
        {
            get { return _key; }
        }

        /// <summary>Creates a new session.</summary>
        internal Session(string key, Cluster cluster, string customerKey, string market)
        {
            _key = key;
            _cluster = cluster;
            CustomerKey = customerKey;
            Market = market;

            // A negative timestamp means none is sent; Notify adds timestamp_for_testing only when
            // this is zero or more.
            Timestamp = -1L;
        }

        /// <summary>The sessions customer key.</summary>
        public string CustomerKey { get; private set; }

        /// <summary>The sessions market.</summary>
        public string Market { get; private set; }

        protected internal long Timestamp { get; set; }

        /// <summary>Creates a panel at the path relative to this session.</summary>
        public Panel Panel(string path)
        {
            return new Panel(_cluster, this, Path.Parse(path));
        }

        /// <summary>Creates a dynamic page with the specified name relative to this session.</summary>
        public DynamicPage DynamicPage(string name)
        {
            return new DynamicPage(_cluster, this, name);
        }

        public void NotifyProperty(string name, string value)
        {
            if(string.IsNullOrEmpty(name))
            {
                throw new IllegalArgumentException("name cannot be null or empty.");
            }
            if(string.IsNullOrEmpty(value))
            {
                throw new IllegalArgumentException("value cannot be null or empty.");
            }

            var args = new ArgMap();
            args["name"] = name;
            args["value"] = value;

            // Setting the market or customer key through a property also updates the session, so
            // later notifications carry the new value in their headers.
            switch (name)
            {
                case PropertyMarket:
                    Market = value;
                    break;
                case PropertyCustomerKey:
                    CustomerKey = value;
                    break;
            }
            // The property is sent even for names that change no session state.
            Notify("property", args);
        }

        /// <summary>
        /// <para>Notifies eSales that a client clicked on a product exposed by eSales, which is what usually initiates a session.</para>
        /// <para>This is used to measure external conversions for campaign statistics.</para>
        /// <para>For the tickets, in Java you would use <code>result.getFieldFacet("ticket").getSelection().get(0)</code>. In .NET you can do <code>((Value[])result["ticket"])[0]</code>.</para>
        /// </summary>
        /// <param name="ticketEnc">One element from the facet (most often field or attribute) the query served in the result. This facet together with rules in the query decides conversions for campaigns. This is an encoded string, most often a string that uniquely identifies products like a product key or variant key.</param>
        public void NotifyClick(string ticketEnc)
        {
            if (string.IsNullOrEmpty(ticketEnc))
            {
                throw new IllegalArgumentException("ticketEnc cannot be null or empty.");
            }
            Notify("click", new ArgMap { { "ticket", ticketEnc } });
        }

        /// <summary>
        /// <para>Notifies eSales that a client added a product exposed by eSales to their shopping cart.</para>
        /// <para>This is used to measure external conversions for campaign statistics.</para>
        /// <para>For the tickets, in Java you would use <code>result.getFieldFacet("ticket").getSelection().get(0)</code>. In .NET you can do <code>((Value[])result["ticket"])[0]</code>.</para>
        /// </summary>
        /// <param name="ticketEnc">One element from the facet (most often field or attribute) the query served in the result. This facet together with rules in the query decides conversions for campaigns. This is an encoded string, most often a string that uniquely identifies products like a product key or variant key.</param>
        public void NotifyAddingToCart(string ticketEnc)
        {
            if (string.IsNullOrEmpty(ticketEnc))
            {
                throw new IllegalArgumentException("ticketEnc cannot be null or empty.");
            }
            Notify("adding_to_cart", new ArgMap { { "ticket", ticketEnc } });
        }

        /// <summary>
        /// <para>Notifies eSales that a client clicked on a product not exposed by eSales, which is what usually initiates a session.</para>
        /// <para>This is used to measure external conversions for campaign statistics.</para>
        /// </summary>
        public void NotifyNonEsalesClick(string productKey, string variantKey)
        {
            NotifyNonEsalesProductInteraction(productKey, variantKey, "click");
        }

        /// <summary>
        /// <para>Equal to {@link #notifyNonEsalesClick(String, String)}, plus that it is also a notification that a client made a "favorite" or "wish list".</para>
        /// <para>This is used to measure the external favorites for campaign statistics.</para>
        /// </summary>
        /// <param name="productKey">The productKey of the product interacted with, can be null if variantKey is non-null.</param>
        /// <param name="variantKey">The variantKey of the product interacted with, can be null if productKey is non-null.</param>
        public void NotifyFavoriteAddition(string productKey, string variantKey)
        {
            NotifyFavorite(productKey, variantKey, false);
        }

        /// <summary>
        /// <para>Equal to {@link #notifyNonEsalesClick(String, String)}, plus that it is also a notification that an earlier added "favorite" or "wish list" has been removed.</para>
        /// <para>This is used to measure the external favorites for campaign statistics.</para>
        /// </summary>
        /// <param name="productKey">The productKey of the product interacted with, can be null if variantKey is non-null.</param>
        /// <param name="variantKey">The variantKey of the product interacted with, can be null if productKey is non-null.</param>
        public void NotifyFavoriteRemoval(string productKey, string variantKey)
        {
            NotifyFavorite(productKey, variantKey, true);
        }

        private void NotifyFavorite(string productKey, string variantKey, bool remove)
        {
            // A favourite goes through the same key checks as non-eSales clicks, so at least one
            // of the two keys must be non-null and neither may be empty.
            var args = fillProductArguments(productKey, variantKey, "favorite");
            // The remove flag travels as the text "true" or "false", not as a bool.
            args.Add("remove", remove ? "true" : "false");
            Notify("favorite", args);
        }

        /// <summary>
        /// <para>Notifies eSales that a client added a product to their shopping cart (also known as clicking purchase), but for a product not exposed by eSales.</para>
        /// <para>This is used to measure external conversions for campaign statistics.</para>
        /// </summary>
        public void NotifyNonEsalesAddingToCart(string productKey, string variantKey)
        {
            NotifyNonEsalesProductInteraction(productKey, variantKey, "adding_to_cart");
        }


        /// <summary>
        /// <para>Notifies that a product interaction happened.</para>
        /// <para>This is used to measure external conversions for campaign statistics.</para>
        /// </summary>
        /// <param name="productKey">The productKey of the product interacted with, can be null if variantKey is non-null.</param>
        /// <param name="variantKey">The variantKey of the product interacted with, can be null if productKey is non-null.</param>
        private void NotifyNonEsalesProductInteraction(string productKey, string variantKey, string name)
        {
            var args = fillProductArguments(productKey, variantKey, name);
            // The kind sent is the name with a prefix, e.g. "click" becomes "non_esales_click".
            Notify("non_esales_" + name, args);
        }

        /// <summary>
        /// Null means absent and empty is rejected: a variant alone is allowed, a product alone is
        /// allowed, both is allowed, neither throws.
        /// </summary>
        private ArgMap fillProductArguments(string productKey, string variantKey, string name)
        {
            var args = new ArgMap();
            if (productKey == null)
            {
                if (variantKey == null)
                {
                    throw new IllegalArgumentException("productKey and variantKey cannot both be null.");
                }
                if(variantKey.Length == 0)
                {
                    throw new IllegalArgumentException("variantKey cannot be empty, set it to null if it is a " + name + " on only the product.");
                }
                args.Add("variant_key", variantKey);
            }
            else
            {
                if (productKey.Length == 0)
                {
                    throw new IllegalArgumentException("productKey cannot be empty, set it to null if you only have the variantKey.");
                }
                args.Add("product_key", productKey);

                if (variantKey != null)
                {
                    if (variantKey.Length == 0)
                    {
                        throw new IllegalArgumentException("variantKey cannot be empty, set it to null if it is a " + name + " on only the product.");
                    }
                    args.Add("variant_key", variantKey);
                }
            }
            return args;
        }

        /// <summary>Notifies eSales that a client payment happened, can be used to measure and boost click-to-purchase conversions.</summary>
        public void NotifyPayment(Order order)
        {
            // A null order and one that serializes to an empty string are both rejected with the
            // same message.
            string serializedOrder = order == null ? null : order.Serialize();
            if (string.IsNullOrEmpty(serializedOrder))
            {
                throw new IllegalArgumentException("order cannot be null or empty.");
            }

            var args = new ArgMap();
            args["order"] = serializedOrder;
            // An empty product_keys entry is sent alongside the order.
            args["product_keys"] = "";
            Notify("payment", args);
        }

        /// <summary>Notifies eSales that a client payment happened, can be used to measure and boost click-to-purchase conversions.</summary>
        /// <remarks>
        ///     <para>NOTE: Deprecated as of eSales 3.3. Please use {@link #notifyPayment(Order)} instead.</para>
        ///     <para>Use when an eSales product page has been visited in the session and a purchase was made from that product page during the session.</para>
        /// </remarks>
        /// <param name="productKeys">Product keys of the products in client cart.</param>
        [Obsolete("As of eSales 3.3, please use NotifyPayment(Order) instead.")]
        public void NotifyPayment(params string[] productKeys)
        {
            // NaN marks an unknown order value; the two-argument overload then leaves order_value
            // out.
            NotifyPayment(double.NaN, productKeys);
        }

        /// <summary>Notifies eSales that a client payment happened, can be used to measure and boost click-to-purchase conversions.</summary>
        /// <remarks>
        ///     <para>NOTE: Deprecated as of eSales 3.3. Please use {@link #notifyPayment(Order)} instead.</para>
        ///     <para>Use when an eSales product page has been visited in the session and a purchase was made from that product page during the session.</para>
        /// </remarks>
        /// <param name="orderValue">The total cost of the order.</param>
        /// <param name="productKeys">Product keys of the products in client cart.</param>
        [Obsolete("As of eSales 3.3, please use NotifyPayment(Order) instead.")]
        public void NotifyPayment(double orderValue, params string[] productKeys)
        {
            // Every key is checked before anything is encoded, so one bad key stops the whole
            // notification.
            foreach (var productKey in productKeys)
            {
                KeyValidation.ValidateProduct(productKey);
            }

            var listCodec = new ListCodec();

            var args = new ArgMap {{"product_keys", listCodec.EncodeList(productKeys)}};
            if(!double.IsNaN(orderValue))
            {
                args.Add("order_value", StringConversion.SerializeJavaDouble(orderValue));
            }

            Notify("payment", args);
        }

        /// <summary>Notifies eSales that a client payment happened, can be used to measure and boost click-to-purchase conversions.</summary>
        /// <remarks>
        ///     <para>NOTE: Deprecated as of eSales 3.3. Please use {@link #notifyPayment(Order)} instead.</para>
        ///     <para>Use when an eSales product page has been visited in the session and a purchase was made from that product page during the session.</para>
        /// </remarks>
        /// <param name="skus">SKUs of the products in client cart.</param>
        [Obsolete("As of eSales 3.3, please use NotifyPayment(Order) instead.")]
        public void NotifyPayment(SKUList skus)
        {
            NotifyPayment(double.NaN, skus);
        }

        /// <summary>Notifies eSales that a client payment happened, can be used to measure and boost click-to-purchase conversions.</summary>
        /// <remarks>
        ///     <para>NOTE: Deprecated as of eSales 3.3. Please use {@link #notifyPayment(Order)} instead.</para>
        ///     <para>Use when an eSales product page has been visited in the session and a purchase was made from that product page during the session.</para>
        /// </remarks>
        /// <param name="orderValue">The total cost of the order.</param>
        /// <param name="skus">SKUs of the products in client cart.</param>
        [Obsolete("As of eSales 3.3, please use NotifyPayment(Order) instead.")]
        public void NotifyPayment(double orderValue, SKUList skus)
        {
            // A null or empty list is rejected here, since Build on an empty list would send no
            // skus.
            if (skus == null || skus.IsEmpty())
            {
                throw new IllegalArgumentException("No sku:s were provided for the payment notification, the sku list must not be empty");
            }
            var args = new ArgMap { { "skus", skus.Build() } };
            if (!double.IsNaN(orderValue))
            {
                args.Add("order_value", StringConversion.SerializeJavaDouble(orderValue));
            }
            Notify("payment", args);
        }

        /// <summary>Notifies eSales that a client payment happened, can be used to measure and boost click-to-purchase conversions.</summary>
        /// <remarks>
        ///     <para>NOTE: Deprecated as of eSales 3.3. Please use {@link #notifyPayment(Order)} instead.</para>
        ///     <para>Use when the client has made a purchase, after an eSales product page has been visited in the session. Click-to-purchaise is an internal eSales feature, as opposed to the external conversions such as {@link #notifyClick(String)}.</para>
        ///     <para>For the tickets, in Java you would use <code>result.getFieldFacet("ticket").getSelection().get(0)</code>. In .NET you can do <code>((Value[])result["ticket"])[0]</code>.</para>
        /// </remarks>
        /// <param name="ticketEnc">One element from the facet (most often field or attribute) the query served in the result. This facet together with rules in the query decides conversions for campaigns. This is an encoded string, most often a string that uniquely identifies products like a product key or variant key.</param>
        [Obsolete("As of eSales 3.3, please use NotifyPayment(Order) instead.")]
        public void NotifyPayment(string ticketEnc)
        {
            NotifyPayment(double.NaN, ticketEnc);
        }

        /// <summary>Notifies eSales that a client payment happened, can be used to measure and boost click-to-purchase conversions.</summary>
        /// <remarks>
        ///     <para>NOTE: Deprecated as of eSales 3.3. Please use {@link #notifyPayment(Order)} instead.</para>
        ///     <para>Use when the client has made a purchase, after an eSales product page has been visited in the session. Click-to-purchaise is an internal eSales feature, as opposed to the external conversions such as {@link #notifyClick(String)}.</para>
        ///     <para>For the tickets, in Java you would use <code>result.getFieldFacet("ticket").getSelection().get(0)</code>. In .NET you can do <code>((Value[])result["ticket"])[0]</code>.</para>
        /// </remarks>
        /// <param name="orderValue">The total cost of the order.</param>
        /// <param name="ticketEnc">One element from the facet (most often field or attribute) the query served in the result. This facet together with rules in the query decides conversions for campaigns. This is an encoded string, most often a string that uniquely identifies products like a product key or variant key.</param>
        [Obsolete("As of eSales 3.3, please use NotifyPayment(Order) instead.")]
        public void NotifyPayment(double orderValue, string ticketEnc)
        {
            if (string.IsNullOrEmpty(ticketEnc))
            {
                throw new IllegalArgumentException("ticketEnc cannot be null or empty.");
            }
			
            var args = new ArgMap { { "ticket", ticketEnc } };
            if (!double.IsNaN(orderValue))
            {
                args.Add("order_value", StringConversion.SerializeJavaDouble(orderValue));
            }
            Notify("payment", args);
        }

        /// <summary>
        /// Notifies eSales that a client rated a product, can be used to boost product based on ratings.
        /// </summary>
        /// <param name="productKey">The productKey of the product being rated.</param>
        /// <param name="rating">The rating of the product, between 1 and 5 (5 is best).</param>
        public void NotifyRating(string productKey, int rating)
        {
            if (string.IsNullOrEmpty(productKey))
            {
                throw new IllegalArgumentException("productKey cannot be null or empty.");
            }

            var args = new ArgMap();
            args["product_key"] = productKey;
            // The rating is sent as given; the 1 to 5 range in the documentation is not checked
            // here.
            args["rating"] = rating.ToString();
            Notify("rating", args);
        }

        /// <summary>Ends this session.</summary>
        public virtual bool End()
        {
            // Only IOException is turned into false; other failures from Notify still propagate.
            try
            {
                // The lock makes two concurrent End calls send at most one "end" notification.
                lock (this)
                {
                    if (!_ended)
                    {
                        Notify("end", new ArgMap());
                        // Set only after Notify returns, so a failed send leaves the session open
                        // and End can be retried.
                        _ended = true;
                    }
                    return _ended;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        private void Notify(string kind, ArgMap args)
        {
            // Notify adds session_key to the caller's map, so each map must be fresh per call or
            // the key would be added twice.
            args.Add("session_key", Key);
            var headers = new ArgMap();
            if (CustomerKey != null)
            {
                headers.Add(CustomerKeyHeaderName, CustomerKey);
            }
            if (Market != null)
            {
                headers.Add(MarketHeaderName, Market);
            }
            if (Timestamp >= 0)
            {
                args.Add("timestamp_for_testing", Timestamp);
            }
            _cluster.Notify(Path.Root.Child(kind).ToString(), args, headers);
        }
    }
}
