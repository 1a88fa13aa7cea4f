/*
 * Serializes a dynamic page request into text. The body holds the page name, the subpanel count,
 * one entry per subpanel and, if present, the page attributes, all joined with a newline list
 * codec. Each subpanel is its name, public panel, encoded arguments and, if present, encoded
 * attributes, joined with a semicolon list codec.
 */
using System.Collections.Generic;

using Valnovo.ESales.Connector;
using Valnovo.Util.String;

namespace Valnovo.Util.DynamicPage
{
    class SubpanelEncoder
    {
        static readonly ListCodec BODY_LIST_CODEC = new ListCodec('\n');
        static readonly DictionaryCodec DICTIONARY_CODEC = new DictionaryCodec();
        static readonly ListCodec SUBPANEL_LIST_CODEC = new ListCodec(';');

        internal static string EncodeBody(List<Subpanel> subpanels, string dynamicPageName, Dictionary<string, string> attributes)
        {
            List<string> subpanelStrings = new List<string>();
            subpanelStrings.Add(dynamicPageName);
            subpanelStrings.Add(subpanels.Count.ToString());
            foreach(var subpanel in subpanels)
            {
                subpanelStrings.Add(Encode(subpanel));
            }

            // Empty attributes add no entry, so the body then ends with the last subpanel; the
            // count written above marks where the subpanels stop.
            if(attributes.Count != 0)
            {
                subpanelStrings.Add(DICTIONARY_CODEC.EncodeDictionary(attributes));
            }

            return BODY_LIST_CODEC.EncodeList(subpanelStrings);
        }

        private static string Encode(Subpanel subpanel)
        {
            List<string> stringList = new List<string>();
            stringList.Add(subpanel.Name);
            stringList.Add(subpanel.PublicPanel);
            stringList.Add(DICTIONARY_CODEC.EncodeDictionary(subpanel.Arguments));
            // The same rule applies to each subpanel: with no attributes, its list has three
            // entries.
            if(subpanel.Attributes.Count != 0)
            {
                stringList.Add(DICTIONARY_CODEC.EncodeDictionary(subpanel.Attributes));
            }
            return SUBPANEL_LIST_CODEC.EncodeList(stringList);
        }
    }
}
