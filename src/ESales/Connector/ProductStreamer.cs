/*
 * Streams the products matching a filter from the cluster as a lazy sequence. Each enumeration
 * sends a new long-timeout request to the product selection endpoint. The XML answer is wrapped in
 * an enumerator that checks for a products root and then parses one product element per MoveNext.
 * The enumerator owns the response stream and closes it on Dispose, which foreach does; callers
 * that step through it by hand must dispose it themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.IO;
using Valnovo.Util.Java;

namespace Valnovo.ESales.Connector
{
	public class ProductStreamer : IEnumerable<Result.Product>
	{
		private readonly Cluster cluster;
		private readonly ArgMap argMap;

		internal ProductStreamer(Cluster cluster, String filter, String presentationAttributes)
		{
			this.cluster = cluster;
			var args = new ArgMap ();
			if (filter != null) {
				args.Add ("filter", filter);
			}
			if (presentationAttributes != null) {
				args.Add ("presentation_attributes", presentationAttributes);
			}
			// The session key is this instance's hash code, so every enumeration of one streamer
			// sends the same key.
			args.Add ("session_key", GetHashCode().ToString());
			argMap = args;
		}

		/// <summary>
		/// Virtual, so a subclass can supply the XML stream instead of the cluster.
		/// </summary>
		internal virtual Stream GetProductsAsXml()
		{
			return cluster.GetSlow ("/esales/products/selection", argMap);
		}

		public IEnumerator<Result.Product> GetEnumerator ()
		{
			return new ProductStreamEnumerator (GetProductsAsXml ());
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}


		internal class ProductStreamEnumerator : IEnumerator<Result.Product>
		{
			private readonly Stream streamToClose;
			private readonly XmlReader xmlReader;

			private bool closed = false;
			private Result.Product currentProduct;

			internal ProductStreamEnumerator(Stream inputStream)
			{
				xmlReader = XmlReader.Create(inputStream);
				streamToClose = inputStream;

				try
				{
					// An XML declaration, comments and white space before the products element are skipped.
					xmlReader.MoveToContent();
					string tag = xmlReader.Name;
					if (tag == null || !tag.Equals("products"))
					{
						throw new XmlException("Expected products tag at the beginning of the document.");
					}
				}
				catch
				{
					// No enumerator is handed out to dispose, so the answer is closed here.
					inputStream.Dispose();
					throw;
				}
			}

			public Result.Product Current {
				get {
					// Null before the first MoveNext and after the last product.
					return currentProduct;
				}
			}

			public bool MoveNext ()
			{
				ParseNext ();
				return currentProduct != null;
			}

			private void ParseNext()
			{
				// MoveToContent skips white space and comments. Only an element named product
				// yields a product, so the closing products tag or any other element ends the
				// sequence.
				if (xmlReader.Read() && xmlReader.MoveToContent() == XmlNodeType.Element && xmlReader.Name == "product")
				{
					currentProduct = Result.Products.ParseProduct(xmlReader);
				}
				else
				{
					currentProduct = null;
				}
			}

			public void Dispose() {
				if (closed) {
					return;
				}
				// The flag turns a second Dispose into a no-op.
				closed = true;
				streamToClose.Dispose();
			}

			public void Reset ()
			{
				throw new NotImplementedException ();
			}

			object IEnumerator.Current {
				get {
					return Current;
				}
			}
		}
	}
}
