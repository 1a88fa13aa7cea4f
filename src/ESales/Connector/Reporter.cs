/*
 * Requests reports from a cluster for one market and time interval and turns each XML reply into a
 * typed report object. Every public method checks its own arguments, puts them in an ArgMap and
 * calls ReadReport with a report path, a parse function and a display name. ReadReport adds the
 * shared interval, time zone, locale and market arguments, opens the cluster stream and wraps I/O,
 * XML format and source errors in a ReportException. Time zone and locale start from the machine's
 * settings and can be replaced through write-only properties, which affects every later request.
 */
using Valnovo.ESales.Connector.Report;
using Valnovo.ESales.Connector.Time;
using Valnovo.Util.String;
using Valnovo.Util.Java;
using Valnovo.Util.Xml;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Valnovo.ESales.Connector {
  public class Reporter {
    readonly Cluster _cluster;
    readonly string _market;
    /// <summary>
    /// Not readonly because the TimeZone setter may replace it after construction.
    /// </summary>
    string _timeZone;
    readonly TimeInterval _invl;
    string _locale;

    internal Reporter(Cluster cluster, TimeInterval invl, string market) {
      if (cluster == null) throw new IllegalArgumentException("Cluster cannot be null.");
      if (invl == null) throw new IllegalArgumentException("Time interval cannot be null.");
      if (market == null) throw new IllegalArgumentException("Market cannot be null.");

      _cluster = cluster;
      _market = market;
      _invl = invl;
      TimeZoneInfo tzi = TimeZoneInfo.Local;
      // The local zone is converted using the interval's start time as the reference date rather
      // than the current time.
      _timeZone = TimeConversion.ToGmtTimeZone(tzi, invl.Start(tzi).ToDateTime());
      // The current culture is converted by CultureConversion.ToJavaLocale; the CultureInfo
      // property replaces this default.
      _locale = CultureConversion.ToJavaLocale(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Write-only; ReadReport reads the field on each request, so a change affects only reports
    /// fetched afterwards.
    /// </summary>
    public string TimeZone {
      set {
        if (value == null)
          throw new IllegalArgumentException("Time zone may not be null.");
        _timeZone = value;
      }
    }

    public CultureInfo CultureInfo {
      set {
        if (value == null)
          throw new IllegalArgumentException("Culture may not be null.");
        _locale = CultureConversion.ToJavaLocale(value);
      }
    }

    public AdList AdList(string phrase, string sortBy)
    {
      // Both arguments are optional; a null one is left out of the request rather than sent empty.
      ArgMap args = new ArgMap();
      if (phrase != null) args.Add("phrase", phrase);
      if (sortBy != null) args.Add("sort_by", sortBy);
      return ReadReport<Report.AdList>("/esales/reports/ad_list", args, Report.AdList.Parse, "ad list");
    }

    public AdConversionReport AdConversion(List<string> adKeys, Duration resolution) {
      if (adKeys == null || adKeys.Count == 0) {
        throw new IllegalArgumentException("Illegal value for argument adKeys.");
      }
      if (resolution == null) {
        throw new IllegalArgumentException("Illegal value for argument resolution.");
      }

      ArgMap args = new ArgMap();
      // ListCodec encodes the whole key list as a single argument value; a null or empty list has
      // already been rejected above.
      args.Add("ad_keys", new ListCodec().EncodeList(adKeys));
      args.Add("resolution", resolution);
      return ReadReport("/esales/reports/ad_conversion", args,
        AdConversionReport.Parse, "ad conversion");
    }

    public AdPlacementReport AdPlacement(List<string> adKeys)
    {
      if (adKeys == null || adKeys.Count == 0) {
        throw new IllegalArgumentException("Illegal value for argument adKeys.");
      }
      ArgMap args = new ArgMap();
      args.Add("ad_keys", new ListCodec().EncodeList(adKeys));
      return ReadReport<AdPlacementReport>("/esales/reports/ad_placement", args,
                                          AdPlacementReport.Parse, "ad placement");
    }

    public AdOrderValueReport AdOrderValue(List<string> adKeys, TimelineType timelineType) {
      if (adKeys == null || adKeys.Count == 0)
        throw new IllegalArgumentException("Illegal value for argument adKeys.");
      if (timelineType == null)
        throw new IllegalArgumentException("Missing argument timelineType.");
      ArgMap args = new ArgMap();
      args.Add("ad_keys", new ListCodec().EncodeList(adKeys));
      args.Add("timeline_type", timelineType);

      String path = "/esales/reports/ad_order_value";
      return ReadReport<AdOrderValueReport>(path, args, AdOrderValueReport.Parse, "ad order value");
    }

    [Obsolete("For CloudConnector, please use apps.")]
    public PanelConversionReport PanelConversion(string panelPath) {
      if (panelPath == null || panelPath.Length == 0)
        throw new IllegalArgumentException("Illegal value for argument panelPath.");

      ArgMap args = new ArgMap();
      args.Add("panel", panelPath);
      return ReadReport("/esales/reports/panel_conversion", args,
                        PanelConversionReport.Parse, "panel conversion");
    }

    public SessionStatisticsReport SessionStatistics(Duration resolution) {
      if (resolution == null) {
        throw new IllegalArgumentException("Missing argument resolution.");
      }
      ArgMap args = new ArgMap();
      args.Add("resolution", resolution);
      return ReadReport<SessionStatisticsReport>("/esales/reports/session_statistics", args,
                                                 SessionStatisticsReport.Parse, "session statistics");
    }

    public SessionSummaryReport SessionSummary() {
      // This report has no arguments of its own; ReadReport still adds the four shared ones.
      ArgMap args = new ArgMap();
      return ReadReport<SessionSummaryReport>("/esales/reports/session_summary", args,
                                              SessionSummaryReport.Parse, "session summary");
    }

    public SearchStatisticsReport SearchStatistics() {
      ArgMap args = new ArgMap();
      return ReadReport<SearchStatisticsReport>("/esales/reports/search_statistics", args,
                                                 SearchStatisticsReport.Parse, "search statistics");
    }


    /// <summary>
    /// Every report method goes through here. It adds the four common arguments to the caller's
    /// map, so the map passed in is changed by this call. The cluster stream is disposed once
    /// parser returns, so parser must read everything it needs before returning. IOException, the
    /// XML FormatException and SourceException become a ReportException naming the report, and any
    /// other exception passes through unchanged.
    /// </summary>
    V ReadReport<V>(string path, ArgMap args, Func<XmlScanner, V> parser, string name) {
      args.Add("time_interval", _invl);
      args.Add("time_zone", _timeZone);
      args.Add("locale", _locale);
      args.Add("market", _market);
      try {
        using (Stream stream = _cluster.Report(path, args)) {
          XmlScanner xs = new XmlScanner(stream);
          return parser(xs);
        }
      }
      catch (IOException e) {
        // The original exception is kept as the inner cause.
        throw new ReportException("Cannot get " + name + " report.", e);
      }
      catch (Valnovo.Util.Xml.FormatException e) {
        throw new ReportException("Cannot get " + name + " report.", e);
      }
      catch (SourceException e) {
        throw new ReportException("Cannot get " + name + " report.", e);
      }
    }

    public ProductSalesByAttributeReport ProductSalesByAttribute(string attribute, Filter filter, string sortBy) {
      // Passes null facets, so the facets argument is left out of the request.
      return ProductSalesByAttribute(attribute, filter, null, sortBy);
    }

    public ProductSalesByAttributeReport ProductSalesByAttribute(string attribute, Filter filter, Facets facets, string sortBy) {
      ArgMap args = new ArgMap();
      if (attribute != null) {
        args.Add("attribute", attribute);
      }
      if (filter != null) {
        args.Add("filter", filter);
      }
      if (facets != null) {
        args.Add("facets", facets);
      }
      if (sortBy != null) {
        args.Add("sort_by", sortBy);
      }
      return ReadReport<ProductSalesByAttributeReport>("/esales/reports/product_sales_by_attribute", args,
                                                       ProductSalesByAttributeReport.Parse, "product sales by attribute");
    }

    public ProductSalesByTimeReport ProductSalesByTime(TimelineType timelineType, Filter filter, Facets facets = null) {
      ArgMap args = new ArgMap();
      // timelineType is the only required argument; filter and facets are optional.
      if (timelineType == null) {
        throw new IllegalArgumentException("timelineType can not be null.");
      }
      args.Add("timeline_type", timelineType);
      if (filter != null) {
        args.Add("filter", filter);
      }
      if (facets != null) {
        args.Add("facets", facets);
      }
      return ReadReport<ProductSalesByTimeReport>("/esales/reports/product_sales_by_time", args,
                                                  ProductSalesByTimeReport.Parse, "product sales by time");
    }

    public ProductTopSellersReport ProductTopSellers(Filter filter, String sortBy, int windowFirst, int windowLast) {
      return ProductTopSellers(filter, null, sortBy, windowFirst, windowLast);
    }

    public ProductTopSellersReport ProductTopSellers(Filter filter, Facets facets, String sortBy, int windowFirst, int windowLast) {
      ArgMap args = new ArgMap();
      if (filter != null) {
        args.Add("filter", filter);
      }
      if (sortBy != null) {
        args.Add("sort_by", sortBy);
      }
      if (facets != null) {
        args.Add("facets", facets);
      }
      // The window bounds are ints and are always sent, unlike the optional filter, sort order and
      // facets.
      args.Add("window_first", windowFirst);
      args.Add("window_last", windowLast);
      return ReadReport<ProductTopSellersReport>("/esales/reports/product_top_sellers", args,
                                                  ProductTopSellersReport.Parse, "product top sellers");
    }

    public TopSellingSearchesReport TopSellingSearches(Filter filter, int windowFirst, int windowLast) {
      return TopSellingSearches(filter, null, windowFirst, windowLast);
    }

    public TopSellingSearchesReport TopSellingSearches(Filter filter, Facets facets, int windowFirst, int windowLast) {
      ArgMap args = new ArgMap();
      if (filter != null) {
        args.Add("filter", filter);
      }
      if (facets != null) {
        args.Add("facets", facets);
      }
      args.Add("window_first", windowFirst);
      args.Add("window_last", windowLast);
      return ReadReport<TopSellingSearchesReport>("/esales/reports/top_selling_searches", args,
                                                  TopSellingSearchesReport.Parse, "top selling searches");
    }
  }
}
