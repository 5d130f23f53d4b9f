// Stand-in for DSIEMVXLib, the COM interop type of Datacap's DsiEMVX card-reader control (a
// device; no registry serves it). Only the two members Gateway.Datacap calls. Datacap creates the
// object from its CLSID, which has no COM class under Mono, so gw_datacap answers "" here.
namespace DSIEMVXLib {
  public interface DsiEMVX {
    string GetDevicesInfo ();
    string ProcessTransaction (string request);
  }
}
