using System.Collections.Generic;

namespace Valnovo.ESales.Connector {
  /// <summary>
  /// Slash-separated panel path such as "/a/b". Root is "/" and children of root have no doubled
  /// slash. Equality, ordering and hashing use the raw string.
  /// </summary>
  public class Path : System.IComparable<Path>
  {
    public static readonly string Separator = @"/";

    readonly string _path;

    public static readonly Path Root = new Path(Separator);

    /// <summary>
    /// Returns true if this is a root path.
    /// </summary>
    public bool IsRoot {
      get { return _path.Equals(Separator); }
    }

    /// <summary>
    /// Returns true if this has a parent.
    /// </summary>
    public bool HasParent {
      // A path with no separator, such as "a", is relative and has no parent.
      get { return !IsRoot && (_path.LastIndexOf(Separator) != -1); }
    }

    /// <summary>
    /// Returns the simple name of this path.
    /// </summary>
    public string SimpleName {
      // For "/a/b" this gives "b". For a relative path it gives the whole string.
      get { return HasParent ? _path.Substring(_path.LastIndexOf(Separator) + Separator.Length) : _path; }
    }

    /// <summary>
    /// Gets the length of this path.
    /// </summary>
    public int Length {
      // Counts root as 1, so "/" is 1, "/a" is 2 and "/a/b" is 3. A relative "a" is also 1.
      get { return (HasParent ? Parent().Length : 0) + 1; }
    }

    Path(string path) {
      _path = path;
    }

    public static Path Parse(string path) {
      return new Path(path);
    }

    /// <summary>
    /// Gets the child path with supplied name.
    /// <exception cref="IllegalArgumentException">If name caontains the slash separator.</exception>
    /// </summary>
    public Path Child(string name) {
      if (name.IndexOf(Separator) != -1) {
        throw new IllegalArgumentException("child name must not contain " + Separator);
      }
      return new Path(IsRoot ? _path + name : _path + Separator + name);
    }

    /// <summary>
    /// Gets the parent of this path.
    /// <exception cref="IllegalStateException">If the path has no parent.</exception>
    /// </summary>
    public Path Parent() {
      if (!HasParent) {
        throw new IllegalStateException("relative path has no parent");
      }
      var lastSeparatorIndex = _path.LastIndexOf(Separator);
      string parent = _path.Substring(0, lastSeparatorIndex);
      // "/a" cuts to an empty string, and that maps to Root instead of an empty path.
      return parent.Length == 0 ? Root : new Path(parent);
    }

    /// <summary>
    /// Gets a list of ancestors.
    /// <exception cref="IllegalStateException">If this path is root.</exception>
    /// </summary>
    public IList<Path> Ancestors() {
      if (IsRoot) {
        throw new IllegalStateException("Root has no parent");
      }
      IList<Path> ancestors = new List<Path>();
      for (Path current = this; current.HasParent; ) {
        current = current.Parent();
        ancestors.Add(current);
      }
      // Root ends the list once; it is added here when the loop has not reached it through Parent.
      if (!ancestors.Contains(Root)) {
        ancestors.Add(Root);
      }
      return ancestors;
    }

    /// <summary>
    /// Returns the ancestor of this path of specified length.
    /// </summary>
    public Path Ancestor(int length)
    {
      Path ancestor = this;
      // Stops at a relative path with no parent, so the result can be longer than requested.
      while (ancestor.Length > length && ancestor.HasParent)
        ancestor = ancestor.Parent();
      return ancestor;
    }

    Path EndPath(int start) {
      if (start == 0)
        return this;
      if (start > Length)
        throw new System.IndexOutOfRangeException();
      Path ancestor = Ancestor(start);
      // The part after the ancestor. For "/a/b" with start 2 the ancestor is "/a" and the trail is
      // "b".
      string trail = _path.Substring(ancestor._path.Length);
      if (trail.StartsWith(Separator))
        trail = trail.Substring(Separator.Length);
      return Parse(trail);
    }

    public Path Descendant(Path endPath) {
      if (endPath.IsRoot)
        return this;
      // An absolute end path drops its leading separator before joining. For example "/x" becomes
      // "x", so "/a" plus "/x" gives "/a/x".
      if (endPath.Ancestor(1).IsRoot)
        endPath = endPath.EndPath(1);
      return Parse(IsRoot ? _path + endPath : _path + Separator + endPath);
    }

    public bool HasAncestor(Path ancestor) {
      // Compares by length first, so Ancestor is asked only for a length this path can reach.
      return ancestor.Length <= Length && Ancestor(ancestor.Length).Equals(ancestor);
    }

    public int CompareTo(Path other) {
      return _path.CompareTo(other._path);
    }

    public override string ToString() {
      return _path;
    }

    public override bool Equals(object obj) {
      return obj is Path && CompareTo((Path)obj) == 0;
    }

    public override int GetHashCode() {
      return _path.GetHashCode();
    }
  }
}
