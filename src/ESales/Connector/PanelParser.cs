/*
 * Reads a panel response from XML into a tree of PanelContent objects. Parsing starts at the first
 * panel found inside a content element and records that panel's ticket. It then walks the panel's
 * children with one forward-only reader. Nested panels recurse with a path extended by their role,
 * attributes become name and value pairs, a result goes to the Result type named by its format,
 * and an error message is stored. Each helper leaves the reader on the end tag of the element it
 * was called on, which keeps the caller's depth check working.
 */
using System.Xml;

namespace Valnovo.ESales.Connector {
  public class PanelParser {
    const string AttributesTag = "attributes";
    const string ContentTag = "content";
    const string ErrorMessageTag = "error_message";
    const string MessageTag = "message";
    const string PanelTag = "panel";
    const string ResultTag = "result";

    const string FormatAttribute = "format";
    const string RoleAttribute = "role";
    const string TicketAttribute = "ticket";

    /// <summary>
    /// Path of the top panel; sub-panel paths are built from it by appending each role.
    /// </summary>
    readonly Path _path;

    public PanelParser(Path path) {
      _path = path;
    }

    static XmlReader CreateReader(System.IO.Stream stream) {
      XmlReaderSettings settings = new XmlReaderSettings();
      // The caller owns the stream, so disposing the reader in Parse leaves the stream open.
      settings.CloseInput = false;
      settings.IgnoreProcessingInstructions = true;
      settings.IgnoreComments = true;
      settings.IgnoreWhitespace = true;
      return XmlReader.Create(stream, settings);
    }

    public PanelContent Parse(System.IO.Stream stream) {
      using (XmlReader xr = CreateReader(stream))
        return Parse(xr);
    }

    public PanelContent Parse(XmlReader xr) {
      // Returns null when either element is missing; ReadToDescendant accepts a panel at any depth
      // inside content, not only as its direct child.
      if (!xr.ReadToDescendant(ContentTag) || !xr.ReadToDescendant(PanelTag))
        return null;

      PanelContent panelContent = new PanelContent(_path);
      string ticket = ReadAttributeString(xr, TicketAttribute);
      panelContent.Ticket = ticket;
      ParsePanel(xr, panelContent);
      // Reads the rest of the input after the panel, so an XML error later in the document still
      // surfaces from this call.
      while (xr.Read()) {}
      return panelContent;
    }

    static void ParsePanel(XmlReader xr, PanelContent content) {
      // The loop stops at the end tag at this depth, so nested panels and results are handled by
      // their own calls and cannot end this panel early. An empty element has no end tag.
      if (xr.IsEmptyElement)
        return;
      int depth = xr.Depth;
      while (xr.Read()) {
        if (xr.NodeType == XmlNodeType.Element) {
          switch (xr.Name) {
          case PanelTag:
            ParseSubPanel(xr, content);
            break;
          case AttributesTag:
            ParseAttributes(xr, content);
            break;
          case ResultTag:
            content.SetResult(ParseResult(xr));
            break;
          case ErrorMessageTag:
            ParseError(xr, content);
            break;
          }
        } else if (xr.NodeType == XmlNodeType.EndElement && xr.Depth == depth)
          break;
      }
    }

    static void ParseSubPanel(XmlReader xr, PanelContent content) {
      // A sub-panel without a role throws here, and Path.Child also throws when the role contains
      // the slash separator.
      string role = ReadAttributeString(xr, RoleAttribute);
      if (role == null)
        throw new IllegalArgumentException("Panel with missing role attribute");
      string ticket = ReadAttributeString(xr, TicketAttribute);
      PanelContent sub = new PanelContent(content.Path.Child(role));
      sub.Ticket = ticket;
      content.AddSubpanel(sub, role);
      ParsePanel(xr, sub);
    }

    public static string ReadAttributeString(XmlReader xr, string attribute) {
      if (!xr.MoveToAttribute(attribute))
        return null;
      string value = xr.Value;
      // Moves from the attribute node back to its element, so callers can still check
      // IsEmptyElement and Depth on the element itself.
      xr.MoveToContent();
      return value;
    }

    static void ParseAttributes(XmlReader xr, PanelContent content) {
      if (xr.IsEmptyElement)
        return;
      int depth = xr.Depth;
      while (xr.Read()) {
        if (xr.NodeType == XmlNodeType.Element) {
          string name = xr.Name;
          /* This includes both CDATA with content and ordinary text elements. */
          string value = xr.ReadString();
          content.AddAttribute(name, value);
        } else if (xr.NodeType == XmlNodeType.EndElement && xr.Depth == depth)
          break;
      }
    }

    static Result ParseResult(XmlReader xr) {
      string resultFormat = ReadAttributeString(xr, FormatAttribute);
      if (resultFormat == null)
        throw new IllegalArgumentException("XML with missing result format attribute");
      Result result = Result.GetInstance(resultFormat);
      int depth = xr.Depth;
      // Depth and emptiness are read before result.Parse moves the reader; the loop below then
      // skips whatever Parse left, up to this element's end tag.
      bool empty = xr.IsEmptyElement;
      result.Parse(xr);
      while (!empty && xr.Read()) {
        if (xr.NodeType == XmlNodeType.EndElement && xr.Depth == depth)
          break;
      }
      return result.NullResult ? null : result;
    }

    static void ParseError(XmlReader xr, PanelContent content) {
      if (xr.IsEmptyElement)
        return;
      int depth = xr.Depth;
      while (xr.Read()) {
        if (xr.NodeType == XmlNodeType.Element) {
          // When several message elements appear, each overwrites the previous one, so the last is
          // kept.
          if (xr.Name == MessageTag)
            content.Error = xr.ReadString();
        } else if (xr.NodeType == XmlNodeType.EndElement && depth == xr.Depth)
          break;
      }
    }
  }
}
