using System.Collections.Generic;
using Valnovo.Util.String;

namespace Valnovo.ESales.Connector
{
    /// <summary>
    /// Class to help you build a list of skus as argument for the session notification for payment.
    /// </summary>
    public class SKUList
    {
        /// <summary>
        /// Two separators make a nested list: each sku is "product;variant" and the skus are joined
        /// with commas.
        /// </summary>
        private readonly ListCodec outerCodec = new ListCodec(',');
        private readonly ListCodec innerCodec = new ListCodec(';');
        private readonly List<string> innerTokens = new List<string>();

        /// <summary>
        /// Adds a sku for a product with no variants.
        /// </summary>
        /// <param name="productKey">Product key</param>
        public SKUList AddProduct(string productKey)
        {
            KeyValidation.ValidateProduct(productKey);
            // A product without variants is sent with an empty variant part.
            innerTokens.Add(innerCodec.EncodeList(productKey, ""));
            return this;
        }

        /// <summary>
        /// Adds a sku for a variant of a product.
        /// </summary>
        /// <param name="productKey">Product key</param>
        /// <param name="variantKey">Variant key</param>
        public SKUList AddVariant(string productKey, string variantKey)
        {
            KeyValidation.ValidateProduct(productKey);
            KeyValidation.ValidateVariant(variantKey);
            innerTokens.Add(innerCodec.EncodeList(productKey, variantKey));
            return this;
        }

        /// <summary>
        /// Adds a sku for a variant of an unknown product. Use this only if you dont know which product the variant belongs to.
        /// </summary>
        /// <param name="variantKey">Variant key</param>
        public SKUList AddVariant(string variantKey)
        {
            KeyValidation.ValidateVariant(variantKey);
            // An empty product part marks a variant whose product is unknown.
            innerTokens.Add(innerCodec.EncodeList("", variantKey));
            return this;
        }

        /// <summary>
        /// Builds the sku list as a single option value to be used in a payment notification.
        /// </summary>
        public string Build()
        {
            return outerCodec.EncodeList(innerTokens);
        }

        public bool IsEmpty()
        {
            return innerTokens.Count == 0;
        }
    }
}
