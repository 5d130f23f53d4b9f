/*
 * Lets Melsalio components push an operation and its arguments back to the host.
 */
namespace Melsalio {
  public interface Callback {
    void Callback (string op, object[] args);
  }
}
