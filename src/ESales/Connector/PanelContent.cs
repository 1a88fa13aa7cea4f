using Valnovo.Util.Collection;
using System.Collections.Generic;

namespace Valnovo.ESales.Connector
{
    /** Content of a panel */
    public sealed class PanelContent
    {
        private readonly Path _path;

        private readonly IDictionary<string, string> _attributes = new Dictionary<string, string>();
        private readonly IList<string> _names = new List<string>();
        private readonly IList<PanelContent> _subpanels = new List<PanelContent>();
        private Result _result;

        internal PanelContent(Path path)
        {
            _path = path;
        }

        public Path Path
        {
            get { return _path; }
        }

        public IDictionary<string, string> Attributes
        {
            // Returns a read-only wrapper, so callers cannot change the panel's attributes.
            get { return new ReadOnlyDictionary<string, string>(_attributes); }
        }

        public IList<PanelContent> Subpanels
        {
            get { return new ReadOnlyList<PanelContent>(_subpanels); }
        }

        /** Returns true if this panel is a zone (has subpanels). */
        public bool IsZone
        {
            // A panel is a zone only when at least one subpanel was added.
            get { return _subpanels.Count > 0; }
        }

        /** Get the error of this panel or null if there is no error. */
        public string Error { get; internal set; }
        /** Get the ticket returned by the connector or null if no ticket has been returned. */
        public string Ticket { get; internal set; } //May be null

        /** Returns true if this panel has a result or an error, otherwise false. */
        public bool HasResult
        {
            // An error alone counts as a result, so HasResult may be true while Result throws.
            get { return _result != null || Error != null; }
        }

        internal void SetResult(Result result)
        {
            _result = result;
        }

        internal void AddAttribute(string name, string value)
        {
            // Adding the same attribute name twice throws, since Dictionary.Add rejects duplicate
            // keys.
            _attributes.Add(name, value);
        }

        internal void AddSubpanel(PanelContent content, string name)
        {
            // Names and subpanels are kept in two parallel lists and must always be added
            // together, so a name's index matches its panel.
            _names.Add(name);
            _subpanels.Add(content);
        }

        public Result Result()
        {
            // An error takes precedence over any result that was set.
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            return _result;
        }

        public bool HasSubpanel(string relativePath)
        {
            var path = Path.Parse(relativePath);
            if (path.HasParent)
            {
                // A nested path is resolved one level at a time; a missing parent gives an empty
                // panel, which then reports false.
                return Subpanel(path.Parent().ToString()).HasSubpanel(path.SimpleName);
            }
            return _names.Contains(relativePath);
        }

        public PanelContent Subpanel(string relativePath)
        {
            var path = Path.Parse(relativePath);
            if (path.HasParent)
            {
                return Subpanel(path.Parent().ToString()).Subpanel(path.SimpleName);
            }
            var pos = _names.IndexOf(relativePath);
            if (pos != -1)
            {
                return _subpanels[pos];
            }
            // An unknown name never fails; it yields a new empty panel at the child path, with no
            // result and no error.
            return new PanelContent(_path.Child(relativePath));
        }

        /**
         * Result as a category tree.
         * 
         * @see Panel#withCategoryTree(String)
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.CategoryNode ResultAsCategoryTree()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            // When no result was set and no error exists, reading the type throws a null reference
            // rather than a type exception.
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.CategoryTree)
            {
                return (Result.CategoryNode)_result;
            }
            // A result of another type throws, naming the type that was asked for.
            throw new ResultTypeException("CategoryTree");
        }

        /**
         * Result as a list of categories.
         * 
         * @see Panel#withCategoryList(String)
         * @see Panel#withComposable(String)
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public IList<Result.CategoryData> ResultAsCategoryList()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.CategoryList)
            {
                // Only the inner list of the category list is returned.
                return ((Result.CategoryList)_result).List;
            }
            throw new ResultTypeException("CategoryList");
        }

        /**
         * Result as a list of corrections.
         * 
         * @see Panel#withCorrections(String) 
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.Corrections ResultAsCorrections()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.Corrections)
            {
                return (Result.Corrections)_result;
            }
            throw new ResultTypeException("Corrections");
        }

        /**
         * Result as a list of completions.
         * 
         * @see Panel#withCompletions(String) 
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.Completions ResultAsCompletions()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.Completions)
            {
                return (Result.Completions)_result;
            }
            throw new ResultTypeException("Completions");
        }

        /**
         * Result as a list of phrases.
         * 
         * @see Panel#withPhrases(String) 
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.Phrases ResultAsPhrases()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.Phrases)
            {
                return (Result.Phrases)_result;
            }
            throw new ResultTypeException("Phrases");
        }

        /**
         * Result as a count.
         * 
         * @see Panel#withCount(String)
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.Count ResultAsCount()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.Count)
            {
                return (Result.Count)_result;
            }
            throw new ResultTypeException("Count");
        }

        /**
         * Result as product list.
         * 
         * @see Panel#withList()
         * @see Panel#withMatch
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.Products ResultAsProducts()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.Products)
            {
                return (Result.Products)_result;
            }
            throw new ResultTypeException("Products");
        }

        /**
         * Result as a list of ads.
         * 
         * @see Panel#withAdList()
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.Ads ResultAsAds()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.Ads)
            {
                return (Result.Ads)_result;
            }
            throw new ResultTypeException("Ads");
        }

        /**
         * Result as a distinct list of values.
         * 
         * @see Panel#withGrouping(String)
         * @see Panel#withGroupingAndOrder(String, double)
         * @see Panel#withGroupingAndOrder(String, java.util.Collections, double)
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.Values ResultAsValues()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.Values)
            {
                return (Result.Values)_result;
            }
            throw new ResultTypeException("Values");
        }

        /**
         * Result as a facet range.
         * 
         * @see Panel#withFacetRange(int, Range...)
         * @see Panel#withFacetRange(int, Collections, Range...)
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.FacetRange ResultAsFacetRange()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.FacetRange)
            {
                return (Result.FacetRange)_result;
            }
            throw new ResultTypeException("FacetRange");
        }

        /**
         * Result as facet list.
         * 
         * @see Panel#withFacetList(java.util.Collections, int, int)
         * @return The result.
         * @throws Valnovo.ESales.Connector.ResultTypeException
         * @throws Valnovo.ESales.Connector.PanelException
         */
        public Result.FacetList ResultAsFacetList()
        {
            if (Error != null)
            {
                throw new PanelException(Error);
            }
            if (_result.Type == Valnovo.ESales.Connector.Result.ResultType.FacetList)
            {
                return (Result.FacetList)_result;
            }
            throw new ResultTypeException("FacetList");
        }
    }
}
