/*
 * Holds a connect and a read timeout for one request: each static factory pairs the Connection
 * value of Timeouts with the read value for its kind of request, and AdjustForAttempt lengthens
 * both by 0.33 of the base per retry attempt.
 */
namespace Valnovo.ESales.Connector {

class RequestTimeout {
  public RequestTimeout(int connect, int read) {
    Connect = connect;
    Read = read;
  }

  public int Connect {
    get;
  }
  public int Read {
    get;
  }

  public RequestTimeout AdjustForAttempt(int attempt) {
    return new RequestTimeout(AttemptTimeout(Connect, attempt), AttemptTimeout(Read, attempt));
  }

  static int AttemptTimeout(int timeout, int attempt) {
    // Linear, not compounding: attempt 0 keeps the value, attempt 1 turns 1000 into 1330, and the
    // cast truncates toward zero, so 10 at attempt 1 gives 13.
    return (int) ((1 + 0.33D*attempt) * timeout);
  }

  public static RequestTimeout GetShort(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.GetShort);
  }

  public static RequestTimeout GetLong(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.GetLong);
  }

  public static RequestTimeout GetVeryLong(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.GetVeryLong);
  }

  public static RequestTimeout PostShort(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.PostShort);
  }

  public static RequestTimeout PostVeryLong(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.PostVeryLong);
  }

  public static RequestTimeout HealthCheck(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.HealthCheck);
  }
}
}
