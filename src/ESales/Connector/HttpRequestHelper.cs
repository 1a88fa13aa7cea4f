/*
 * Builds the parts of a request that both HTTP clients share: a percent-encoded query string, a
 * length check for the request target, and a User-Agent string. The user agent is put together
 * once per instance from the connector's file version, an infrastructure label, the operating
 * system, processor architecture, runtime and current culture. Any part that cannot be read
 * becomes "unknown".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace Valnovo.ESales.Connector {

class HttpRequestHelper {
  /// <summary>
  /// Builds the user agent
  /// </summary>
  /// <param name="infrastructure"></param>
  public HttpRequestHelper(String infrastructure) {
    BuildUserAgent(infrastructure);
  }

  public string UserAgent { get; private set; }

  /// <summary>
  /// Escapes the input in slices of at most 2000 characters and joins the results. A 4500-character
  /// input is escaped as 2000, 2000 and 500.
  /// </summary>
  private static string EscapeDataString(string input) {
      var builder = new StringBuilder(input.Length);
      for(var index = 0; index < input.Length; index += 2000) {
        var steps = index + 2000 > input.Length ? input.Length - index : 2000;
        builder.Append(Uri.EscapeDataString(input.Substring(index, steps)));
      }
      return builder.ToString();
    }
  /// <summary>
  /// Converts all arguments into an encoded query string.
  /// </summary>
  /// <returns></returns>
  public static string QueryArgs(IEnumerable<KeyValuePair<string, string>> args) {
    // Null args give null, and an empty sequence gives "". A null or empty key throws before
    // anything is encoded, and pairs with null values are dropped. For example {"q","a b"} with
    // {"x",null} gives "q=a%20b".
    if (args == null) {
      return null;
    }
    if (args.Any(a => string.IsNullOrEmpty(a.Key))) {
      throw new ArgumentException("Null or empty parameter names are not allowed.");
    }
    var encodedArgs = args
      .Where(a => a.Value != null)
      .Select(a => string.Format("{0}={1}", EscapeDataString(a.Key), EscapeDataString(a.Value)))
      .ToArray();
    return string.Join("&", encodedArgs);
    
  }
  /// <summary>
  /// Null counts as empty. BadRequestException is thrown only when the length is over maxLength.
  /// </summary>
  public static void ValidateRequestLength(String request, int maxLength = int.MaxValue) {
    request = request ?? "";
    if (request.Length > maxLength) {
      throw new Valnovo.Util.Http.BadRequestException("Request-URI is too long.");
    }
  }

  private void BuildUserAgent(string infrastructure) {
    var safeInfrastructure = SafeGetValue(() => infrastructure);
    var connectorVersion = GetConnectorVersion();

    var osDescription = SafeGetValue(() => Environment.OSVersion.ToString());
    var osArch = SafeGetValue(() => Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));

    var platform = GetPlatformInfo();

    try
    {
        // Gives, for example, "eSalesConnector/1.0 (OnPrem; <os>; <arch>) .NET (CLR/<version>;
        // <culture>)". If formatting throws, a fixed short string is used instead.
        UserAgent = string.Format("eSalesConnector/{0} ({1}; {2}; {3}) .NET ({4}/{5}; {6})",
      connectorVersion, safeInfrastructure, osDescription, osArch, platform.Info, platform.Version, System.Globalization.CultureInfo.CurrentCulture);
    }
    catch
    {
        UserAgent = "eSalesConnector/unknown .NET";
    }
  }

  /// <summary>
  /// The value is trimmed. Null, empty, whitespace or a throwing getter all give "unknown".
  /// </summary>
  private static string SafeGetValue(Func<string> getter) {
    try {
      var value = (getter() ?? "").Trim();
      return value == "" ? "unknown" : value;
    } catch {
      return "unknown";
    }
  }

  private class Platform {
    public Platform(string version, string info) {
      Version = version;
      Info = info;
    }

    public string Version { get; private set; }

    public string Info { get; private set; }
  }

  /// <summary>
  /// Prefers the Mono runtime's own display name. Otherwise it reports "CLR" with the version from
  /// RuntimeEnvironment.
  /// </summary>
  private static Platform GetPlatformInfo() {
    string description;
    string version;
    if (TryGetMonoVersion(out description, out version)) {
      return new Platform(version, description);
    }
    return new Platform(SafeGetValue(() => System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion()), "CLR");
  }

  /// <summary>
  /// Calls Mono.Runtime's non-public static GetDisplayName through reflection. With several words,
  /// the last one is the version and the rest is the description: "A B 1.2" gives "1.2" and "A B".
  /// A single word gives version "unknown". Any exception, including a null name, gives false.
  /// </summary>
  private static bool TryGetMonoVersion(out string description, out string version) {
    try {
      var type = Type.GetType("Mono.Runtime");
      if (type != null) {
        MethodInfo displayNameMethod = type.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static);
        if (displayNameMethod != null) {
          var displayNameObject = (string) displayNameMethod.Invoke(null, null);
          var displayNameParts = displayNameObject.Split(new[] {" "}, StringSplitOptions.RemoveEmptyEntries);
          if (displayNameParts.Length > 1) {
            version = displayNameParts.Last();
            description = string.Join(" ", displayNameParts.Take(displayNameParts.Length - 1).ToArray());
            return true;
          }
          version = "unknown";
          description = displayNameObject;
          return true;
        }
      }
    } catch {
    }

    description = null;
    version = null;
    return false;
  }

  public static string GetConnectorVersion() {
    // Uses the file ProductVersion of the executing assembly, or "unknown" if that is empty or
    // cannot be read.
    return SafeGetValue(() => System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion);
  }
}
}
