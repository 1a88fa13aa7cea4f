using Valnovo.Util.Collection;
using Valnovo.Util.String;
using System.Collections.Generic;

namespace Valnovo.ESales.Connector {
/**
 * Creates a CO-ture.
 * 
 * @see Session.createCoture
 */
public class Order {

    /// <summary>
    /// Lines keep the order in which they were added, and that order is kept in the serialized
    /// form.
    /// </summary>
    private readonly List<Line> _lines = new List<Line>();

    /** Serialize the coture as a string */
    internal string Serialize() {
        // Each line becomes key, type and annotations joined by ',', with annotations encoded by
        // '|', and lines are joined by ';'.
        var dictSer = new DictionaryCodec('|');
        var listSer = new ListCodec(',');
        var list = new List<string>();
        foreach (var line in _lines) {
            var annotations = dictSer.EncodeDictionary(line._annotations);
            list.Add(listSer.EncodeList(new ReadOnlyList<string>(new List<string> { line._key, line._type, annotations })));
        }
        return new ListCodec(';').EncodeList(new Valnovo.Util.Collection.ReadOnlyList<string>(list));
    }

    public Line AddProduct(string productKey) {
        KeyValidation.ValidateProduct(productKey);
        var line = new Line(productKey, "PRODUCT");
        _lines.Add(line);
        return line;
    }

    public Line AddVariant(string variantKey) {
        KeyValidation.ValidateVariant(variantKey);
        var line = new Line(variantKey, "VARIANT");
        _lines.Add(line);
        return line;
    }

    public Line AddVariant(string productKey, string variantKey) {
        KeyValidation.ValidateProduct(productKey);
        KeyValidation.ValidateVariant(variantKey);
        // Product and variant keys are joined by a comma, which the list codec must encode inside
        // the line's key field.
        var line = new Line(productKey +","+ variantKey, "VARIANT_WITH_PRODUCT");
        _lines.Add(line);
        return line;
    }

    public Line AddTicket(string ticket) {
        // Tickets are not validated, unlike product and variant keys.
        var line = new Line(ticket, "TICKET");
        _lines.Add(line);
        return line;
    }

    public class Line {
        internal readonly string _key;
        internal readonly string _type;
        internal readonly Dictionary<string, string> _annotations = new Dictionary<string, string>();

        internal Line(string key, string type) {
            _key = key;
            _type = type;
        }

        /**
        * Defines the number of units in the order.
        *
        * @param units Must not be negative.
        * @return this (for call sequencing)
        */
        public Line PutQuantity(int units) {
            // Negative values are not checked here; the value is stored as its decimal text.
            _annotations["quantity"] = "" + units;
            return this;
        }

        /**
        * <p>This annotation is ignored by eSales. Use {@link #putUnitSellingPrice(double)} instead!</p>
        * 
        * Current item unit price (pice asked for the item by merchant right now).
        *
        * @param price Price that my not be negative.
        * @return this (for call sequencing)
        */
        [System.Obsolete("Current unit price is ignored by eSales. Use PutUnitSellingPrice(double) instead.")]
        public Line PutCurrentUnitPrice(double price) {
            // Doubles are written in a form the server side parses, not in the current culture's
            // format.
            _annotations["current_price"] = StringConversion.SerializeJavaDouble(price);
            return this;
        }

       /**
        * Item purchase unit price (pice paid by merchant when buying item from supplier).
        *
        * @param price Price that my not be negative.
        * @return this (for call sequencing)
        */
        public Line PutUnitCost(double price) {
            _annotations["cost"] = StringConversion.SerializeJavaDouble(price);
            return this;
        }

       /**
        * Item unit price (pice that the consumer pays for the item).
        *
        * @param price Price that my not be negative.
        * @return this (for call sequencing)
        */
        public Line PutUnitSellingPrice(double price) {
            _annotations["selling_price"] = StringConversion.SerializeJavaDouble(price);
            return this;
        }
    }
}
}
