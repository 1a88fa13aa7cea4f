using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Valnovo.ESales.Connector.Time;
using static Valnovo.ESales.Connector.JsonParser;
using Valnovo.Util.Http;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector
{
    /// <summary>
    /// Facade with ESales specific methods for communicating with an ESales cluster.
    /// </summary>
    public abstract class Connector
    {
        /// <summary>
        /// Shared empty map; callers must not add to it.
        /// </summary>
        internal static readonly Dictionary<string, string> NoArguments = new Dictionary<string, string>();

        internal readonly Cluster _cluster;

        /// <summary>
        /// A null id gives the shared empty map, so no "_id" argument is sent.
        /// </summary>
        internal static Dictionary<string, string> AddIdArgument(String id)
        {
            ArgMap map = null;
            if (id != null)
                map = new ArgMap {
                {"_id", id}
            };
            return map ?? NoArguments;
        }

        internal Connector(Cluster cluster)
        {
            _cluster = cluster;
        }

        /// <summary>
        /// Creates an ESales session with a ticket. No new ticket will be generated
        /// until the old one expires.
        /// </summary>
        /// <param name="sessionKey">the session ticket.</param>
        [System.Obsolete]
        public Session Session(string sessionKey)
        {
            // A null key and an empty key produce different messages.
            if (string.IsNullOrEmpty(sessionKey))
                throw new ArgumentException("sessionKey cannot be " + (sessionKey == null ? "null" : "empty"));
            return new Session(sessionKey, _cluster, null, null);
        }

        /// <summary>
        /// Creates an ESales session with a unique ticket per customer.
        /// </summary>
        /// <param name="sessionKey">the session ticket</param>
        /// <param name="customerKey">the unique identifier of the customer</param>
        /// <param name="market">the market</param>
        public Session Session(string sessionKey, string customerKey, string market)
        {
            if (string.IsNullOrEmpty(sessionKey))
                throw new ArgumentException("sessionKey cannot be " + (sessionKey == null ? "null" : "empty"));
            return new Session(sessionKey, _cluster, customerKey, market);
        }

        /// <summary>
        /// Gets the cluster status page.
        /// </summary>
        /// <returns>The status page as a string</returns>
        public String Status()
        {
            ArgMap map = new ArgMap();
            return _cluster.GetSlowAsString("/esales/cluster/status", map);
        }

        /// <summary>
        /// Starts a job to remove all data in ESales (session history, click events and add-to-cart events) for
        /// a customer.
        /// </summary>
        /// <param name="customerKey">The customerkey</param>
        /// <returns>An <see cref="EventDataJobResult"/> with the status of the job</returns>
        public EventDataJobResult CreateRemoveCustomerDataJob(string customerKey)
        {
            var args = new ArgMap();
            args.Add("customer_key", customerKey);

            try
            {
                // The response body is parsed as JSON. Parse errors surface as IOException so
                // callers handle a single exception type.
                using (var stream = _cluster.Post("/event-data-job/v1/create-remove-customer-job", args, null))
                {
                    return EventDataJobResult.Parse(new StreamReader(stream).ReadToEnd());
                }
            }
            catch (MalformedJsonException e)
            {
                throw new IOException("Failed to parse response. Message: " + e.Message);
            }
        }

        /// <summary>
        /// Starts a job to export all data in ESales (session history, click events and add-to-cart events) for
        /// a customer.
        /// </summary>
        /// <param name="customerKey">The customerkey</param>
        /// <returns>An <see cref="EventDataJobResult"/> with the status of the job</returns>
        public EventDataJobResult CreateExportCustomerDataJob(string customerKey)
        {
            var args = new ArgMap();
            args.Add("customer_key", customerKey);

            try
            {
                using (var stream = _cluster.Post("/event-data-job/v1/create-export-customer-job", args, null))
                {
                    return EventDataJobResult.Parse(new StreamReader(stream).ReadToEnd());
                }
            }
            catch (MalformedJsonException e)
            {
                throw new IOException("Failed to parse response. Message: " + e.Message);
            }
        }

        /// <summary>
        /// Check status of a job created by <see cref="CreateRemoveCustomerDataJob"/> or <see cref="CreateExportCustomerDataJob"/>.
        /// </summary>
        /// <param name="jid">Id of job to check status of</param>
        /// <returns>An <see cref="EventDataJobResult"/> with the current status of the job</returns>
        public EventDataJobResult CheckCustomerDataJobStatus(string jid)
        {
            var args = new ArgMap();
            args.Add("jid", jid);

            try
            {
                // Same JSON handling as job creation; parse errors become IOException.
                return EventDataJobResult.Parse(_cluster.GetAsString("/event-data-job/v1/job-status", args));
            }
            catch (MalformedJsonException e)
            {
                throw new IOException("Failed to parse response. Message: " + e.Message);
            }
        }

        /// <summary>
        /// Downloads the result of an export job created with <see cref="CreateExportCustomerDataJob"/>
        /// </summary>
        /// <param name="jid">Id of job to download result from</param>
        /// <returns>A <see cref="Stream"/> with the raw result</returns>
        public Stream DownloadExportCustomerDataJobResult(string jid)
        {
            var args = new ArgMap();
            args.Add("jid", jid);
            // The caller owns the returned stream and must close it.
            return _cluster.Get("/event-data-job/v1/export-customer-job-result", args);
        }

        /// <summary>
        /// Downloads the result of an export job created with <see cref="CreateExportCustomerDataJob"/> to a file
        /// </summary>
        /// <param name="jid">Id of job to download result from</param>
        /// <param name="destination">The full path to the file that the result should be saved to</param>
        /// <returns>The number of bytes written to file</returns>
        public long DownloadExportCustomerDataJobResult(string jid, string destination)
        {
            // Save closes the download stream even if writing fails.
            return Save(DownloadExportCustomerDataJobResult(jid), destination);
        }

        /// <summary>
        /// Imports products in XML format from a file.
        /// </summary>
        /// <param name="importFile">The import file.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public void ImportProducts(string importFile, string name)
        {
            // The file name is passed on so its extension can select pre-compressed gzip upload.
            using (Stream stream = File.OpenRead(importFile))
            {
                ImportStream(stream, name, "products", importFile);
            }
        }

        /// <summary>
        /// Imports products in XML format from a stream.
        /// </summary>
        /// <param name="stream">The stream with products.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public virtual void ImportProducts(Stream stream, string name)
        {
            ImportStream(stream, name, "products", null);
        }

        /// <summary>
        /// Imports panels in XML format from a file.
        /// </summary>
        /// <param name="importFile">The import file.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public void ImportPanels(string importFile, string name)
        {
            using (Stream stream = File.OpenRead(importFile))
            {
                ImportStream(stream, name, "panels", importFile);
            }
        }

        /// <summary>
        /// Imports panels in XML format from a stream.
        /// </summary>
        /// <param name="stream">The stream with panels.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public virtual void ImportPanels(Stream stream, string name)
        {
            ImportStream(stream, name, "panels", null);
        }

        /// <summary>
        /// Imports configuration in XML format from a file.
        /// </summary>
        /// <param name="importFile">The import file.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public void ImportConfiguration(string importFile, string name)
        {
            using (Stream stream = File.OpenRead(importFile))
            {
                ImportStream(stream, name, "configuration", importFile);
            }
        }

        /// <summary>
        /// Imports configuration in XML format from a stream.
        /// </summary>
        /// <param name="stream">The stream with configuration.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public virtual void ImportConfiguration(Stream stream, string name)
        {
            ImportStream(stream, name, "configuration", null);
        }

        /// <summary>
        /// Imports synonyms in XML format from a file.
        /// </summary>
        /// <param name="importFile">The import file.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public void ImportSynonyms(string importFile, string name)
        {
            using (Stream stream = File.OpenRead(importFile))
            {
                ImportStream(stream, name, "synonyms", importFile);
            }
        }

        /// <summary>
        /// Imports synonyms in XML format from a stream.
        /// </summary>
        /// <param name="stream">The stream with synonyms.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public virtual void ImportSynonyms(Stream stream, string name)
        {
            ImportStream(stream, name, "synonyms", null);
        }

        /// <summary>
        /// Imports addon sales in XML format from a file.
        /// </summary>
        /// <param name="importFile">The import file.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public void ImportAds(string importFile, string name)
        {
            using (Stream stream = File.OpenRead(importFile))
            {
                ImportStream(stream, name, "ads", importFile);
            }
        }

        /// <summary>
        /// Imports addon sales in XML format from a stream.
        /// </summary>
        /// <param name="stream">The stream with addon sales.</param>
        /// <param name="name">Custom name for identification of the import.</param>
        public virtual void ImportAds(Stream stream, string name)
        {
            ImportStream(stream, name, "ads", null);
        }

        /// <summary>
        /// Exports products to destination.
        /// </summary>
        /// <param name="destinationFile">Where to save the products.</param>
        /// <returns>Number of saved bytes.</returns>
        public long ExportProducts(string destinationFile)
        {
            return Save(ExportProducts(), destinationFile);
        }

        /// <summary>
        /// Exports products to a stream.<br/>
        /// WARNING: The connection is open in the stream! Make sure to close the
        /// stream.
        /// </summary>
        /// <returns>The stream with all products in XML format.</returns>
        public virtual Stream ExportProducts()
        {
            return _cluster.GetSlow("/esales/products");
        }

        /// <summary>
        /// Streams products from this connector.
        /// </summary>
        /// <param name="filter">A static filter. May be null.</param>
        /// <param name="presentationAttributes">A comma separated list of attributes to fetch. May be null.</param>
        /// <returns></returns>
        public ProductStreamer ExportProducts(string filter, string presentationAttributes)
        {
            return new ProductStreamer(_cluster, filter, presentationAttributes);
        }

        /// <summary>
        /// Exports panels to destination.
        /// </summary>
        /// <param name="destinationFile">Where to save the panels.</param>
        /// <returns>Number of saved bytes.</returns>
        public long ExportPanels(string destinationFile)
        {
            return Save(ExportPanels(), destinationFile);
        }

        /// <summary>
        /// Exports panels to a stream.<br/>
        /// WARNING: The connection is open in the stream! Make sure to close the
        /// stream.
        /// </summary>
        /// <returns>The stream with all panels in XML format.</returns>
        public virtual Stream ExportPanels()
        {
            return _cluster.GetSlow("/esales/panels");
        }

        /// <summary>
        /// Exports configuration to destination.
        /// </summary>
        /// <param name="destinationFile">Where to save the configuration.</param>
        /// <returns>Number of saved bytes.</returns>
        public long ExportConfiguration(string destinationFile)
        {
            return Save(ExportConfiguration(), destinationFile);
        }

        /// <summary>
        /// Exports configuration to a stream.<br/>
        /// WARNING: The connection is open in the stream! Make sure to close the
        /// stream.
        /// </summary>
        /// <returns>The stream with all configuration in XML format.</returns>
        public virtual Stream ExportConfiguration()
        {
            return _cluster.GetSlow("/esales/configuration");
        }

        /// <summary>
        /// Exports synonyms to destination.
        /// </summary>
        /// <param name="destinationFile">Where to save the synonyms.</param>
        /// <returns>Number of saved bytes.</returns>
        public long ExportSynonyms(string destinationFile)
        {
            return Save(ExportSynonyms(), destinationFile);
        }

        /// <summary>
        /// Exports synonyms to a stream.<br/>
        /// WARNING: The connection is open in the stream! Make sure to close the
        /// stream.
        /// </summary>
        /// <returns>The stream with all synonyms in XML format.</returns>
        public virtual Stream ExportSynonyms()
        {
            return _cluster.GetSlow("/esales/synonyms");
        }

        /// <summary>
        /// Exports addon sales to destination.
        /// </summary>
        /// <param name="destinationFile">Where to save addon sales.</param>
        /// <returns>Number of saved bytes.</returns>
        public long ExportAds(string destinationFile)
        {
            return Save(ExportAds(), destinationFile);
        }

        /// <summary>
        /// Exports addon sales to a stream.<br/>
        /// WARNING: The connection is open in the stream! Make sure to close the
        /// stream.
        /// </summary>
        /// <returns>The stream with all addon sales in XML format.</returns>
        public virtual Stream ExportAds()
        {
            return _cluster.GetSlow("/esales/ads");
        }

        /// <summary>
        /// Imports any XML data from a stream using the path to determine the file type.
        /// </summary>
        /// <param name="stream">The stream to import from.</param>
        /// <param name="name">Import name, custom name used to identify the import data.</param>
        /// <param name="type">type, one of "products", "panels", "synonyms" or "configuration"</param>
        /// <param name="filePath">The full path including the file name. e.g "c:\myfile.xml". May be null.</param>
        public void ImportStream(Stream stream, string name, string type, string filePath)
        {
            // Starts from the cluster's configured compression. A ".gz" or ".gzip" file is sent as
            // already compressed, so it is not compressed a second time.
            var mode = _cluster.CompressionMode;

            if (filePath != null)
            {
                var extension = System.IO.Path.GetExtension(filePath);
                // The extension match is case-sensitive, so ".GZ" is not treated as compressed.
                if (".gzip".Equals(extension) || ".gz".Equals(extension))
                {
                    mode = CompressionMode.PreCompressedGzip;
                }
            }

            // Only Gzip mode compresses on the fly; every other mode, including pre-compressed,
            // sends the bytes as they are.
            if (mode == CompressionMode.Gzip)
            {
                // A null stream is passed through as a null source so that Import raises the
                // argument error.
                Import(stream == null ? null : new GzipInputSource(stream), name, type, mode);
                return;
            }

            Import(stream == null ? null : new StreamInputSource(stream), name, type, mode);
        }

        /// <summary>
        /// Imports any XML data from an input source. Observe that you have to check
        /// the stream returned for errors yourself.
        /// </summary>
        /// <param name="source">The source to import from.</param>
        /// <param name="name">Import name, custom name used to identify the import data.</param>
        /// <param name="type">type, one of "products", "panels", "synonyms" or "configuration"</param>
        protected void Import(IInputSource source, string name, string type, CompressionMode mode)
        {
            if (source == null)
            {
                throw new ArgumentException("Import XML cannot be null.");
            }

            var map = new ArgMap();

            // The import name is optional and omitted when null; the type is always sent.
            if (name != null)
            {
                map["import_name"] = name;
            }
            map["type"] = type;

            // The response is read to its end so that server-side failures show up as exceptions.
            using (var response = _cluster.Import(map, source, mode))
            {
                ReadLongQueryResponse(response);
            }
        }

        /// <summary>
        /// Reads the response of a long query. May be generalized to any textual 
        /// response but is currently used by "/esales/import" and the job 
        /// subsystem.
        /// </summary>
        internal static void ReadLongQueryResponse(Stream stream)
        {
            // The server sends status lines: "working" repeats while the task runs and ends in
            // "success" or "fail". After "fail" comes an optional reason line and then a free-text
            // description.
            var reader = new StreamReader(stream, Encoding.UTF8);

            for (;;)
            {
                // If the stream ends before a final status, ReadLine returns null and this throws
                // IOException.
                var status = (reader.ReadLine() ?? throw new IOException("Response ended before a final status")).Trim();

                if (status.Equals("success"))
                {
                    break;
                }
                if (status.Equals("fail"))
                {
                    string failureReason = reader.ReadLine();
                    string description = reader.ReadToEnd();
                    // A "busy" reason gets its own exception type so callers can retry.
                    if ("busy".Equals(failureReason))
                    {
                        throw new BusyClusterException(description);
                    }
                    if (failureReason == null)
                    {
                        throw new IOException("Task failed in server.");
                    }
                    throw new IOException(failureReason + "\n" + description.Trim());
                }
                if (status.Equals("working"))
                {
                    continue;
                }
                // Any line other than the three known statuses stops reading.
                throw new IOException("Unexpected response");
            }
        }
        /// <summary>
        /// Saves the content of a <paramref name="stream"/> to <paramref name="destinationFile"/>
        /// </summary>
        /// <param name="stream">The stream to save from</param>
        /// <param name="destinationFile">The file path/name to save to</param>
        /// <returns>Size of saved file</returns>
        protected static long Save(Stream stream, string destinationFile)
        {
            // The source stream is closed in every case, even when creating or writing the file
            // fails. Errors from closing are swallowed so they do not hide the original error.
            try
            {
                long ret = 0;
                var bufsize = 8192;
                // Creates or overwrites the destination. The returned count is the total of bytes
                // copied.
                using (var fs = File.Create(destinationFile, bufsize))
                {
                    var buf = new byte[bufsize];

                    int read;
                    while ((read = stream.Read(buf, 0, buf.Length)) != 0)
                    {
                        fs.Write(buf, 0, read);
                        ret += read;
                    }
                }
                return ret;
            }
            finally
            {
                try{ stream.Close(); } catch { }
            }
        }

        /// <summary>
        /// Returns an instance of <see cref="Reporter"/> for a specific market using a
        /// specific <see cref="TimeInterval"/>.
        /// </summary>
        /// <param name="market">The market to create a reporter for</param>
        /// <param name="invl">The time interval between start and end</param>
        /// <returns>A reporter for the specified market and time interval</returns>
        public Reporter Reporter(string market, TimeInterval invl)
        {
            return new Reporter(_cluster, invl, market);
        }

        /// <summary>
        /// Returns an instance of <see cref="Reporter"/> for unknown markets using a
        /// specific <see cref="TimeInterval"/>.
        /// </summary>
        /// <param name="invl">The time interval between start and end</param>
        /// <returns>A reporter for the specified market and time interval</returns>
        public Reporter ReporterForUnknownMarket(TimeInterval invl)
        {
            // "Unknown" is the market name used for traffic with no known market.
            return new Reporter(_cluster, invl, "Unknown");
        }

        /// <summary>
        /// Returns the latest notification entry from the cluster.
        /// </summary>
        /// <returns>The latest notification as an xml string.</returns>
        public String LatestNotifications()
        {
            return LatestNotifications(null);
        }

        /// <summary>
        /// Returns the latest notification entries of a specific type from the
        /// cluster.
        /// </summary>
        /// <param name="type">The notification type</param>
        /// <returns>latest notification entries of a specific type as an xml string.</returns>
        public String LatestNotifications(string type)
        {
            var arguments = new ArgMap();
            // A null or empty type sends no "type" argument, which asks for the latest entries of
            // every type.
            if (!string.IsNullOrEmpty(type))
            {
                arguments = new ArgMap { { "type", type } };
            }
            return _cluster.GetAsString("/esales/cluster/notifications", arguments);
        }

        /// <summary>
        /// Gets a private server log from the cluster as a string.
        /// </summary>
        /// <param name="serverIndex">index of the server as shown in the cluster status</param>
        /// <param name="name">name of the log file (as specified by /esales/log-list)</param>
        /// <returns>The log file as a string.</returns>
        public String ServerLog(int serverIndex, String name)
        {
            var arguments = new ArgMap { { "index", serverIndex }, { "name", name } };
            return _cluster.GetAsString("/esales/cluster/log", arguments);
        }

        /// <summary>
        /// Returns a list of the names of existing log files from the cluster.
        /// </summary>
        /// <returns>List of log file names.</returns>
        public IList<string> ServerLogNames()
        {
            // Log names are parsed from the XML of this endpoint. The endpoint name differs from
            // the one given in the ServerLog documentation.
            using (var stream = _cluster.Get("/esales/log_names", new ArgMap()))
            {
                var receiver = new ListListener(Valnovo.Util.Xml.Path.Parse("log_names/log_name"));
                var parser = new XmlParser();

                var registry = new Registry();
                registry.Register("log_names", receiver);

                parser.Parse(stream, registry);

                return receiver.List;
            }
        }

        /// <summary>
        /// Returns a list of all available markets from the cluster.
        /// </summary>
        /// <returns>List of markets.</returns>
        public IList<string> AvailableMarkets()
        {
            ArgMap map = new ArgMap();
            using (Stream stream = _cluster.Get("/esales/markets", map))
            {
                return new MarketParser().Parse(stream);
            }
        }

        /// <summary>
        /// Get the version of the connector.<br/>
        /// The version is in the format "vmajor.minor.release.revision" where
        /// "major", "minor" and "release" are integers and "revision" is a string
        /// identifying the source code revision.
        /// </summary>
        public static string GetVersion()
        {
            return HttpRequestHelper.GetConnectorVersion();
        }
    }
}
