/*
 * Drives Page.Form.gw_pax with an operation name and a JSON argument string, and checks its JSON
 * answers against the POSLink terminal kept in memory. That terminal numbers each kept transaction
 * batch.Count+1 and keeps its batch for the whole run under its address. So each test uses its own
 * DestPort and never sees another test's sales. Operations prefixed ASYNC. or REM. finish later,
 * and the tests read their results back by polling.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

public class PaxTests {
  /// <summary>
  /// gw_pax as the page calls it; each test starts with INIT on a terminal of its own.
  /// </summary>
  private static JObject Pax (string op, string args) {
    return JObject.Parse(Page.Form.gw_pax(op, args));
  }

  private static JObject Init (string port) {
    // The port chooses the terminal address localhost:port, and from it the batch that the later
    // calls in the test use.
    JObject init = Pax("INIT", "{\"CommType\":\"TCP\",\"DestIP\":\"localhost\",\"DestPort\":\"" + port + "\",\"TimeOut\":\"60000\"}");
    Assert.Equal("OK", (string) init["Code"]);
    return init;
  }

  /// <summary>
  /// Polls a batch close on its thread until its last step, the totals of batch 2, is there.
  /// </summary>
  private static JObject Until (string op, string args) {
    var watch = Stopwatch.StartNew();
    JObject result;
    // After 5 s the last answer is returned as it is, so a close that never finishes fails in the
    // caller's assertion instead of hanging.
    while ((string) (result = Pax(op, args))["BatchNum"] != "2" && watch.ElapsedMilliseconds < 5000) {
      Thread.Sleep(20);
    }
    return result;
  }

  [Fact]
  public void SaleBeforeGoodInitAnswersNothing () {
    // Without CommType the INIT is not OK.
    Assert.NotEqual("OK", (string) Pax("INIT", "{}")["Code"]);
    // The answer here is an empty string, not JSON, so gw_pax is called directly instead of
    // through Pax.
    Assert.Equal("", Page.Form.gw_pax("SALE", "{\"TenderType\":\"CREDIT\",\"Amount\":\"100\"}"));
  }

  [Fact]
  public void PaymentsVoidsAdjustsAndReports () {
    Assert.False(string.IsNullOrEmpty((string) Init("10001")["SN"]));
    JObject sale = Pax("SALE", "{\"TenderType\":\"CREDIT\",\"Amount\":\"1000\",\"ECRRefNum\":\"A1\",\"TipRequest\":1}");
    Assert.Equal("000000", (string) sale["ResultCode"]);
    // This is the first sale in an empty batch, so it gets RefNum 1.
    Assert.Equal("1", (string) sale["RefNum"]);
    Assert.Equal("1000", (string) sale["ApprovedAmount"]);
    Assert.False(string.IsNullOrEmpty((string) sale["AuthCode"]));
    Assert.Equal("2", (string) Pax("SALE", "{\"TenderType\":\"DEBIT\",\"Amount\":\"500\",\"ECRRefNum\":\"A2\"}")["RefNum"]);
    // The void marks RefNum 2 as voided but keeps it in the batch, so numbering carries on from 2.
    Assert.Equal("000000", (string) Pax("VOID", "{\"TenderType\":\"DEBIT\",\"OrigRefNum\":\"2\"}")["ResultCode"]);
    JObject unknown = Pax("VOID", "{\"TenderType\":\"DEBIT\",\"OrigRefNum\":\"9\"}");
    // No kept transaction has RefNum 9, so the answer is a decline that carries a reason.
    Assert.NotEqual("000000", (string) unknown["ResultCode"]);
    Assert.False(string.IsNullOrEmpty((string) unknown["ResultTxt"]));
    // AUTH is not a payment type the terminal knows, so it gets no approval and adds nothing to
    // the batch.
    Assert.NotEqual("000000", (string) Pax("AUTH", "{\"TenderType\":\"CREDIT\",\"Amount\":\"100\"}")["ResultCode"]);
    // The adjust replaces the approved amount of RefNum 1, changing it from 1000 to 1200.
    Assert.Equal("1200", (string) Pax("ADJUST", "{\"TenderType\":\"CREDIT\",\"OrigRefNum\":\"1\",\"Amount\":\"1200\"}")["ApprovedAmount"]);
    // The failed void and the AUTH added nothing, so the batch holds two transactions and the
    // return gets RefNum 3.
    Assert.Equal("3", (string) Pax("RETURN", "{\"TenderType\":\"CREDIT\",\"Amount\":\"300\"}")["RefNum"]);
    Assert.Equal("4", (string) Pax("ISSUE", "{\"TenderType\":\"GIFT\",\"Amount\":\"2500\"}")["RefNum"]);

    // Refs 1 to 5 give one entry for each kept transaction, and the voided debit sale is still
    // listed with its 500.
    var detail = JArray.Parse(Page.Form.gw_pax("LOCALDETAILREPORT", "{\"EDCType\":\"ALL\",\"FromRefNum\":1,\"ToRefNum\":5}"));
    Assert.Equal(new[] { 1, 2, 3, 4 }, detail.Select(d => (int) d["ReqRefNum"]));
    Assert.Equal(new[] { "1200", "500", "300", "2500" }, detail.Select(d => (string) d["ApprovedAmount"]));
    Assert.Equal("A1", (string) detail[0]["ECRRefNum"]);
    Assert.Equal("RETURN", (string) detail[2]["PaymentType"]);
    Assert.Equal("500", (string) Pax("LOCALDETAILREPORT", "{\"EDCType\":\"DEBIT\",\"ECRRefNum\":\"A2\"}")["ApprovedAmount"]);
    // When no transaction matches, the answer is an empty string.
    Assert.Equal("", Page.Form.gw_pax("LOCALDETAILREPORT", "{\"EDCType\":\"ALL\",\"ECRRefNum\":\"none\"}"));

    JObject totals = Pax("LOCALTOTALREPORT", "{}");
    // Credit is the adjusted 1200 minus the return of 300, which gives 900 over 2 transactions.
    // The voided debit is left out, so debit is 0 and 0. Gift is the single 2500 issue.
    Assert.Equal(new[] { "1", "2", "900", "0", "0", "1", "2500" },
      new[] { "BatchNum", "CreditCount", "CreditAmount", "DebitCount", "DebitAmount", "GiftCount", "GiftAmount" }.Select(k => (string) totals[k]));
    // Filtering on DEBIT leaves out every credit transaction.
    Assert.Equal("0", (string) Pax("LOCALTOTALREPORT", "{\"EDCType\":\"DEBIT\"}")["CreditCount"]);
  }

  [Fact]
  public void BatchCloseStartsNewBatch () {
    Init("10002");
    Pax("SALE", "{\"TenderType\":\"DEBIT\",\"Amount\":\"700\"}");
    JObject closed = Pax("BATCHCLOSE", "{}");
    // Closing reports the totals of batch 1. The totals after it belong to an empty batch 2, and
    // reference numbers start again at 1.
    Assert.Equal(new[] { "1", "1", "700" }, new[] { (string) closed["BatchNum"], (string) closed["DebitCount"], (string) closed["DebitAmount"] });
    JObject totals = Pax("LOCALTOTALREPORT", "{}");
    Assert.Equal(new[] { "2", "0", "0" }, new[] { (string) totals["BatchNum"], (string) totals["DebitCount"], (string) totals["DebitAmount"] });
    Assert.Equal("1", (string) Pax("SALE", "{\"TenderType\":\"DEBIT\",\"Amount\":\"100\"}")["RefNum"]);
  }

  [Fact]
  public void AsyncAndRemoteBatchClose () {
    Init("10003");
    Pax("SALE", "{\"TenderType\":\"CREDIT\",\"Amount\":\"900\"}");
    Pax("ASYNC.BATCHCLOSE", "{}");
    JObject result = Until("ASYNC.RESULT", "{}");
    // The close has finished once batch 2 answers, and by then the 900 credit sale is no longer
    // counted.
    Assert.Equal(new[] { "2", "0" }, new[] { (string) result["BatchNum"], (string) result["CreditCount"] });

    // The REM. operations take these same arguments, while REM.RESULT needs only devno.
    string remote = "{\"devno\":\"7\",\"CommType\":\"TCP\",\"DestIP\":\"localhost\",\"DestPort\":\"10004\"}";
    Pax("INIT", remote);
    Pax("SALE", "{\"TenderType\":\"CREDIT\",\"Amount\":\"400\"}");
    Assert.Equal("400", (string) Pax("REM.LOCALTOTALREPORT", remote)["CreditAmount"]);
    Pax("REM.BATCHCLOSE", remote);
    result = Until("REM.RESULT", "{\"devno\":\"7\"}");
    Assert.Equal(new[] { "2", "0" }, new[] { (string) result["BatchNum"], (string) result["CreditAmount"] });
  }
}
