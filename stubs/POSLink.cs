// Stand-in for the PAX POSLink SDK (namespace POSLink) and the PAX terminal behind it, which no
// registry serves: only the types and members Gateway.Pax uses. It keeps, while the program runs,
// one terminal per address (DestIP:DestPort, else SerialPort) with one open batch, and answers
// each request from the requests sent before it.
using System;
using System.Collections.Generic;

namespace POSLink
{
  public enum ProcessTransResultCode { OK, ERROR }

  public class ProcessTransResult {
    public ProcessTransResultCode Code;
  }

  public class CommSetting {
    public string TimeOut;
    public string CommType;
    public string DestIP;
    public string DestPort;
    public string SerialPort;
  }

  public class LogManagement {
    public string LogFilePath;
  }

  public class Request {
    internal static readonly string[] Tenders = { "ALL", "CREDIT", "DEBIT", "CHECK", "EBT", "GIFT", "LOYALTY", "CASH" };
    internal static readonly string[] Payments = { "SALE", "RETURN", "VOID", "ADJUST", "ISSUE" };
    private readonly string[] types;
    public int TransType = -1;

    protected Request (params string[] types) {
      this.types = types;
    }
    public int ParseTransType (string type) {
      return Array.IndexOf(types, type);
    }
    internal string Type {
      get { return Name(types, TransType); }
    }
    internal static string Name (string[] names, int index) {
      return index >= 0 && index < names.Length ? names[index] : null;
    }
  }

  public class ManageRequest : Request {
    public ManageRequest () : base("INIT") {}
  }

  public class PaymentRequest : Request {
    public int TenderType = -1;
    public string Amount, TipAmt, TaxAmt, CashBackAmt, SurchargeAmt, ECRRefNum, OrigRefNum, SigSavePath, ExtData;

    public PaymentRequest () : base(Payments) {}
    public int ParseTenderType (string type) {
      return Array.IndexOf(Tenders, type);
    }
  }

  public class ReportRequest : Request {
    public int EDCType = -1, PaymentType = -1;
    public string RefNum, ECRRefNum;

    public ReportRequest () : base("LOCALTOTALREPORT", "LOCALDETAILREPORT") {}
    public int ParseEDCType (string type) {
      return Array.IndexOf(Tenders, type);
    }
    public int ParsePaymentType (string type) {
      return Array.IndexOf(Payments, type);
    }
  }

  public class BatchRequest : Request {
    public BatchRequest () : base("BATCHCLOSE") {}
  }

  public class ManageResponse {
    public string SN;
  }

  public class Response {
    public string ResultCode, ResultTxt;
  }

  public class PaymentResponse : Response {
    public string Timestamp, RefNum, ApprovedAmount, BogusAccountNum, CardType, AuthCode, SigFileName, SignData, RemainingBalance, ExtData;
  }

  public class Totals : Response {
    public string BatchNum, CreditCount, CreditAmount, DebitCount, DebitAmount, GiftCount, GiftAmount;
  }

  public class BatchResponse : Totals {}

  /// <summary>
  /// Also the terminal's record of a kept transaction, with its tender and whether it was voided.
  /// </summary>
  public class ReportResponse : Totals {
    public string PaymentType, Timestamp, RefNum, ECRRefNum, ApprovedAmount, BogusAccountNum, CardType, AuthCode, ExtData;
    internal string Tender;
    internal bool Voided;
  }

  public class PosLink {
    private static readonly Dictionary<string, Terminal> terminals = new Dictionary<string, Terminal>();

    public CommSetting CommSetting;
    public LogManagement LogManageMent;
    public ManageRequest ManageRequest;
    public ManageResponse ManageResponse;
    public PaymentRequest PaymentRequest;
    public PaymentResponse PaymentResponse;
    public ReportRequest ReportRequest;
    public ReportResponse ReportResponse;
    public BatchRequest BatchRequest;
    public BatchResponse BatchResponse;

    /// <summary>
    /// The PAX POSLink SDK's ProcessTrans sends the request over the configured TCP or serial link
    /// to a real terminal and reports an error when it cannot reach it. This one opens no link and
    /// never reads TimeOut or LogManageMent. It answers from a Terminal kept in memory, and it
    /// gives OK whenever CommType is set.
    /// </summary>
    public ProcessTransResult ProcessTrans () {
      var result = new ProcessTransResult { Code = ProcessTransResultCode.ERROR };
      if (CommSetting == null || CommSetting.CommType == null) {
        return result;
      }
      string address = CommSetting.DestIP != null ? CommSetting.DestIP + ":" + CommSetting.DestPort : CommSetting.SerialPort + "";
      lock (terminals) {
        Terminal terminal;
        if (!terminals.TryGetValue(address, out terminal)) {
          terminals[address] = terminal = new Terminal(address);
        }
        if (ManageRequest != null) {
          ManageResponse = new ManageResponse { SN = terminal.SN };
        }
        else if (PaymentRequest != null) {
          PaymentResponse = terminal.Pay(PaymentRequest);
        }
        else if (ReportRequest != null) {
          ReportResponse = ReportRequest.Type == "LOCALTOTALREPORT" ? terminal.Sum(new ReportResponse(), ReportRequest.EDCType) : terminal.Find(ReportRequest);
        }
        else if (BatchRequest != null) {
          BatchResponse = terminal.Close();
        }
      }
      result.Code = ProcessTransResultCode.OK;
      return result;
    }
  }

  class Terminal {
    private static readonly string[] summed = { "CREDIT", "DEBIT", "GIFT" };
    internal readonly string SN;
    private int batchNum = 1;
    private List<ReportResponse> batch = new List<ReportResponse>();

    /// <summary>
    /// A real terminal reports its own fixed serial number. Here SN is worked out from the address
    /// string instead, folding each character as sn*31+c modulo 10^10 and padding the result to ten
    /// digits, so the same address always gives the same SN.
    /// </summary>
    internal Terminal (string address) {
      long sn = 0;
      foreach (char c in address) {
        sn = (sn * 31 + c) % 10000000000L;
      }
      SN = sn.ToString("D10");
    }

    internal PaymentResponse Pay (PaymentRequest request) {
      string type = request.Type, now = DateTime.Now.ToString("yyyyMMddHHmmss");
      ReportResponse kept;
      if (type == "VOID" || type == "ADJUST") {
        kept = batch.Find(t => t.RefNum == request.OrigRefNum && !t.Voided);
        if (kept == null) {
          return Declined("ORIGINAL " + request.OrigRefNum + " NOT IN BATCH");
        }
        if (type == "VOID") {
          kept.Voided = true;
        }
        else {
          kept.ApprovedAmount = long.Parse(request.Amount).ToString();
        }
      }
      else if (type != null) {
        long amount = long.Parse(request.Amount);
        kept = new ReportResponse {
          PaymentType = type, Tender = Request.Name(Request.Tenders, request.TenderType), ECRRefNum = request.ECRRefNum,
          ResultCode = "000000", ResultTxt = "OK", RefNum = (batch.Count + 1).ToString(), ApprovedAmount = amount.ToString(),
          AuthCode = ((batchNum * 7919L + batch.Count * 104729L + amount) % 1000000).ToString("D6"),
          Timestamp = now
        };
        batch.Add(kept);
      }
      else {
        return Declined("TRANS TYPE NOT SUPPORTED");
      }
      return new PaymentResponse {
        ResultCode = "000000", ResultTxt = "OK", RefNum = kept.RefNum, AuthCode = kept.AuthCode,
        ApprovedAmount = kept.ApprovedAmount, Timestamp = now
      };
    }

    private static PaymentResponse Declined (string why) {
      return new PaymentResponse { ResultCode = "000100", ResultTxt = why };
    }

    /// <summary>
    /// A transaction that is not there gives a response with no ResultCode.
    /// </summary>
    internal ReportResponse Find (ReportRequest request) {
      string edc = Request.Name(Request.Tenders, request.EDCType);
      string payment = Request.Name(Request.Payments, request.PaymentType);
      return batch.Find(t => (request.RefNum != null ? t.RefNum == request.RefNum : t.ECRRefNum == request.ECRRefNum)
                             && (edc == null || edc == "ALL" || edc == t.Tender)
                             && (payment == null || payment == t.PaymentType)) ?? new ReportResponse();
    }

    /// <summary>
    /// Count and amount of the open batch per tender; a void is left out and a return subtracts.
    /// </summary>
    internal T Sum<T> (T totals, int edcType) where T : Totals {
      string edc = Request.Name(Request.Tenders, edcType) ?? "ALL";
      long[] count = new long[3], amount = new long[3];
      foreach (var t in batch) {
        int i = Array.IndexOf(summed, t.Tender);
        if (t.Voided || i < 0 || (edc != "ALL" && edc != t.Tender)) {
          continue;
        }
        count[i]++;
        amount[i] += (t.PaymentType == "RETURN" ? -1 : 1) * long.Parse(t.ApprovedAmount);
      }
      totals.ResultCode = "000000";
      totals.ResultTxt = "OK";
      totals.BatchNum = batchNum.ToString();
      totals.CreditCount = count[0].ToString();
      totals.CreditAmount = amount[0].ToString();
      totals.DebitCount = count[1].ToString();
      totals.DebitAmount = amount[1].ToString();
      totals.GiftCount = count[2].ToString();
      totals.GiftAmount = amount[2].ToString();
      return totals;
    }

    internal BatchResponse Close () {
      var response = Sum(new BatchResponse(), 0);
      batchNum++;
      batch = new List<ReportResponse>();
      return response;
    }
  }
}
