/*
 * Immutable set of facet selections keyed by attribute name, where each attribute holds either a
 * list of values or a numeric range. Every changing operation deep-copies the inner
 * FacetCollection, applies the change to the copy and returns a new Facets, so an existing
 * instance keeps its content. The collection keeps attributes in ordinal order and hands text
 * conversion to FacetsCodec: ToString encodes and Parse decodes the same format. Equality and
 * hashing compare that ordered content.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valnovo.ESales.Connector {
    public class Facets {
        private readonly FacetCollection facetCollection;

        public Facets() {
            facetCollection = new FacetCollection();
        }

        /// <summary>
        /// A null previous collection starts empty, and any other is deep-copied so the new
        /// instance shares no value lists with the old one.
        /// </summary>
        private Facets(FacetCollection previous) {
            if(previous == null) {
                facetCollection = new FacetCollection();
            } else {
                facetCollection = previous.DeepCopy();
            }
        }

        /// <summary>
        /// Chained through this(previous), so the copy exists before the values are merged in.
        /// Values already present are kept once.
        /// </summary>
        private Facets(FacetCollection previous, string attribute, IEnumerable<string> values)
            : this(previous) {
            facetCollection.Add(attribute, values);
        }

        private Facets(FacetCollection previous, string attribute, FacetsCodec.Range range)
            : this(previous) {
            facetCollection.AddRange(attribute, range);
        }

        private Facets(string sourceToParse) {
            facetCollection = FacetCollection.Parse(sourceToParse);
        }

        /// <summary>
        /// Example: new Facets("color", "red", "blue") gives color:blue|red from ToString, because
        /// values are kept in ordinal order.
        /// </summary>
        public Facets(string attribute, params string[] values)
            : this(null, attribute, values) {
        }

        public Facets(string attribute, IEnumerable<string> values)
            : this(null, attribute, values) {
        }


        public Facets Add(string attribute, params string[] values) {
            return new Facets(facetCollection, attribute, values);
        }

        public Facets Add(string attribute, IEnumerable<string> values) {
            return new Facets(facetCollection, attribute, values);
        }

        /// <summary>
        /// new Facets(source) binds to the private single-string constructor, because C# prefers a
        /// match in normal form over the params constructor's expanded form. Malformed text throws
        /// ArgumentException from the codec.
        /// </summary>
        public static Facets Parse(string source) {
            return new Facets(source);
        }

        /// <summary>
        /// Example: starting from color:red, Toggle("color", "red") drops the last value and so
        /// removes color entirely, while Toggle("color", "blue") gives color:blue|red. Toggling an
        /// attribute that holds a range throws.
        /// </summary>
        public Facets Toggle(string attribute, string value) {
            var newFacets = new Facets(facetCollection);
            newFacets.facetCollection.Toggle(attribute, value);
            return newFacets;
        }

        /// <summary>
        /// Bounds are not checked here. They must parse as numbers when ToString encodes the
        /// facets. A new range replaces any earlier range on the same attribute.
        /// </summary>
        public Facets AddRange(string attribute, string min, string max) {
            return new Facets(facetCollection, attribute, new FacetsCodec.Range(min, max));
        }

        public Facets Remove(string attribute) {
            var copy = new Facets(facetCollection);
            copy.facetCollection.Remove(attribute);
            return copy;
        }

        public override string ToString() {
            return facetCollection.ToString();
        }

        public override bool Equals(object obj) {
            if(obj == null) {
                return false;
            }
            if(this == obj) {
                return true;
            }
            // The types must match exactly, so an instance of a derived type never equals a plain
            // Facets.
            if(obj.GetType() != GetType()) {
                return false;
            }
            return facetCollection.Equals(((Facets) obj).facetCollection);
        }

        public override int GetHashCode() {
            return facetCollection.GetHashCode();
        }

        /// <summary>
        /// Mutable store behind Facets. Facets changes it only while building a fresh instance.
        /// </summary>
        private class FacetCollection {
            private static readonly FacetsCodec Codec = new FacetsCodec();
            private readonly SortedDictionary<string, FacetsCodec.FacetValueSelection> facets;

            internal FacetCollection() {
                // Ordinal ordering makes encoding, equality and hashing independent of insertion
                // order and culture.
                facets = new SortedDictionary<string, FacetsCodec.FacetValueSelection>(StringComparer.Ordinal);
            }

            private FacetCollection(SortedDictionary<string, FacetsCodec.FacetValueSelection> map) {
                facets = map;
            }
            
            internal static FacetCollection Parse(string source) {
                // Decode returns an unordered dictionary, so its result is rewrapped with the
                // ordinal comparer to restore the key order.
                return new FacetCollection(new SortedDictionary<string, FacetsCodec.FacetValueSelection>(Codec.Decode(source), StringComparer.Ordinal));
            }

            internal void Add(string attribute, string value) {
                GetOrCreatePiped(attribute, "Cannot combine piped lists and ranges of the same attribute.").Add(value);
            }

            internal void Add(string attribute, string value, params string[] others) {
                var pipedValues = GetOrCreatePiped(attribute, "Cannot combine piped lists and ranges of the same attribute.");
                pipedValues.Add(value);
                foreach(var other in others) {
                    pipedValues.Add(other);
                }
            }

            internal void Add(string attribute, IEnumerable<string> values) {
                var pipedValues = GetOrCreatePiped(attribute, "Cannot combine piped lists and ranges of the same attribute.");
                foreach(var value in values) {
                    pipedValues.Add(value);
                }
            }

            internal void Toggle(string attribute, string value) {
                var pipedValues = GetOrCreatePiped(attribute, "Cannot toggle a range.");

                pipedValues.Toggle(value);

                if(pipedValues.Count == 0) {
                    facets.Remove(attribute);
                }
            }

            internal void AddRange(string attribute, FacetsCodec.Range range) {
                CheckAttribute(attribute);
                FacetsCodec.FacetValueSelection v;
                // An attribute holds either piped values or a range, not both. An existing range
                // is simply replaced.
                if(facets.TryGetValue(attribute, out v) && v is FacetsCodec.PipedValues) {
                    throw new ArgumentException("Cannot combine piped lists and ranges of the same attribute.");
                }
                facets[attribute] = range;
            }

            internal void Remove(string attribute) {
                facets.Remove(attribute);
            }

            public override string ToString() {
                return Codec.Encode(facets);
            }

            private FacetsCodec.PipedValues GetOrCreatePiped(string attribute, string errorMessage) {
                CheckAttribute(attribute);
                FacetsCodec.FacetValueSelection v;
                // An absent attribute gets a new empty list, which the caller then fills.
                if(!facets.TryGetValue(attribute, out v)) {
                    facets.Add(attribute, v = new FacetsCodec.PipedValues());
                } else if(v is FacetsCodec.Range) {
                    throw new ArgumentException(errorMessage);
                }
                return (FacetsCodec.PipedValues) v;
            }

            private static void CheckAttribute(string attribute) {
                if(string.IsNullOrEmpty(attribute)) {
                    throw new ArgumentException("Attribute name must be at least one character.");
                }
            }

            internal FacetCollection DeepCopy() {
                var copy = new FacetCollection();
                foreach(var pair in facets) {
                    var attribute = pair.Key;
                    var values = pair.Value;
                    // A Range is reused as it is, since its bounds have private setters. A piped
                    // list goes through Add, which builds a new PipedValues from its values.
                    if(values is FacetsCodec.Range) {
                        copy.AddRange(attribute, (FacetsCodec.Range) values);
                    } else {
                        copy.Add(attribute, (FacetsCodec.PipedValues) values);
                    }
                }
                return copy;
            }

            public override int GetHashCode() {
                // Iterates in key order, so two equal collections fold to the same hash. Values
                // contribute through their own GetHashCode.
                return facets.Aggregate(17, (hash, pair) => (hash * 31 + pair.Key.GetHashCode()) ^ pair.Value.GetHashCode());
            }

            public override bool Equals(object obj) {
                if(obj == null) {
                    return false;
                }
                if(this == obj) {
                    return true;
                }
                if(obj.GetType() != GetType()) {
                    return false;
                }
                var other = (FacetCollection) obj;
                // Both sequences come out in ordinal key order, so comparing them pairwise lines
                // up each attribute with its selection.
                return facets.Keys.SequenceEqual(other.facets.Keys) && facets.Values.SequenceEqual(other.facets.Values);
            }
        }
    }
}
