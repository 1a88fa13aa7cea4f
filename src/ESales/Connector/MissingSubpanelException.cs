/*
 * Plain Exception subclass with only the default and message-taking constructors.
 */
using System;

namespace Valnovo.ESales.Connector {

class MissingSubpanelException : Exception
{
  public MissingSubpanelException() : base() { }
  public MissingSubpanelException (string message) : base(message) { }
}
}
