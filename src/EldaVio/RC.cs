namespace EldaVio {
// The wire rcodes, then the internal results that never reach a client as such.
enum RC: int {
  Ok=0, FormatError=1, ServerFail=2, NameError=3, NotImplemented=4, Refused=5,
  NotFound, NoData, Timeout, SendFail, NoRecurse, Truncated, BadPacket
  }
}
