/*
 * Turns JSON requests from the page into POSLink terminal transactions and returns JSON text, or
 * an empty string on failure or exception. Send dispatches on op. INIT stores a CommSetting and
 * LogManagement in statics that every later non-REM op reuses, so INIT has to come first. REM ops
 * build their settings from each request, keyed by devno. Batch closes can run on background
 * threads: callers get a placeholder {"async": op} and poll ASYNC.RESULT or REM.RESULT. That value
 * changes first to the close result and then to a post-close summary.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using POSLink;

namespace Gateway
{
  public static class Pax
  {
    /// <summary>
    /// If args does not parse as a JSON object, the catch below turns the call into "".
    /// </summary>
    public static string Send (string op, string args) {
      try {
        JObject jin = JObject.Parse(args);
        JObject jout = new JObject();
        // REM ops are handled before the INIT setup and never read the shared comm, so each
        // request names its own terminal.
        if (op.Equals("REM.LOCALTOTALREPORT")) {
          return BatchSummary(jin);
        }
        else if (op.Equals("REM.BATCHCLOSE")) {
          string devno = jin.Value<string>("devno");
          Console.WriteLine("REM.BATCHCLOSE " + devno);
          jout.Add("async", op);
          // The placeholder is stored before the thread starts, so an immediate REM.RESULT sees it
          // rather than an older result; a repeated devno overwrites the earlier entry.
          rem_Results[devno] = jout.ToString();
          new Thread(() => {
            rem_BatchClose(jin);
          }).Start();
          return (string) rem_Results[devno];
        }
        else if (op.Equals("REM.RESULT")) {
          string devno = jin.Value<string>("devno");
          // An unknown devno makes the Hashtable indexer return null, so null is returned.
          return (string) rem_Results[devno];
        }

        if (op.Equals("INIT")) {
          // Replaces the shared settings; every later op uses whichever INIT ran last.
          comm = CommSetting(jin);
          log = new LogManagement();
          log.LogFilePath = Log.root + "/logs";
        }

        // A fresh PosLink is made per call; only the settings and the log manager are shared.
        PosLink posLink = new PosLink();
        posLink.CommSetting = comm;
        posLink.LogManageMent = log;

        if (op.Equals("INIT")) {
          var request = new ManageRequest();
          request.TransType = request.ParseTransType("INIT");
          posLink.ManageRequest = request;
          ProcessTransResult ret = posLink.ProcessTrans();
          jout.Add("Code", ret.Code.ToString());
          if (posLink.ManageResponse != null && posLink.ManageResponse.SN != null) {
            jout.Add("SN", posLink.ManageResponse.SN);
          }
          return jout.ToString();
        }
        else if (op.Equals("ASYNC.BATCHCLOSE")) {
          jout.Add("async", op);
          // async_Result is one static shared by all callers, so a second ASYNC.BATCHCLOSE
          // overwrites the first one's result.
          async_Result = jout.ToString();
          new Thread(() => {
            async_BatchClose();
          }).Start();
          return async_Result;
        }
        else if (op.Equals("ASYNC.RESULT")) {
          return async_Result;
        }
        else if (op.Equals("LOCALTOTALREPORT")) {
          return BatchSummary(comm, jin);
        }
        else if (op.Equals("LOCALDETAILREPORT")) {

          // With both bounds given, one request is sent per reference number, inclusive, reusing
          // one request object and changing only RefNum. From 5 to 7 sends "5", "6" and "7". Only
          // OK replies with a ResultCode are added, each tagged with its ReqRefNum. From greater
          // than To returns "[]".
          if (jin.GetValue("FromRefNum") != null && jin.GetValue("ToRefNum") != null) {
            int FromRefNum = jin.Value<int>("FromRefNum");
            int ToRefNum = jin.Value<int>("ToRefNum");
            var request = new ReportRequest();
            request.TransType = request.ParseTransType(op);
            request.EDCType = request.ParseEDCType(jin.Value<string>("EDCType"));
            JArray jarray = new JArray();
            for (int i = FromRefNum; i <= ToRefNum; i++) {
              request.RefNum = i.ToString();
              posLink.ReportRequest = request;
              ProcessTransResult ret = posLink.ProcessTrans();
              JObject jsub = new JObject();
              jsub.Add("ReqRefNum", i);
              if (ret.Code == ProcessTransResultCode.OK) {
                ReportResponse rspns = posLink.ReportResponse;
                if (rspns != null && rspns.ResultCode != null) {
                  jsub.Add("PaymentType",       rspns.PaymentType);
                  jsub.Add("ResultCode",        rspns.ResultCode);
                  jsub.Add("ResultTxt",         rspns.ResultTxt);
                  jsub.Add("Timestamp",         rspns.Timestamp);
                  jsub.Add("RefNum",            rspns.RefNum);
                  jsub.Add("ECRRefNum",         rspns.ECRRefNum);
                  jsub.Add("ApprovedAmount",    rspns.ApprovedAmount);
                  jsub.Add("BogusAccountNum",   rspns.BogusAccountNum);
                  jsub.Add("CardType",          rspns.CardType);
                  jsub.Add("AuthCode",          rspns.AuthCode);
                  jsub.Add("ExtData",           rspns.ExtData);
                  jarray.Add(jsub);
                }
              }
            }
            return jarray.ToString();
          }

          else {
            // Without a range, one report is sent, optionally filtered by PaymentType and
            // ECRRefNum when those keys are present.
            var request = new ReportRequest();
            request.TransType = request.ParseTransType(op);
            request.EDCType = request.ParseEDCType(jin.Value<string>("EDCType"));
            if (jin.GetValue("PaymentType") != null) {
              request.PaymentType = request.ParsePaymentType(jin.Value<string>("PaymentType"));
            }
            if (jin.GetValue("ECRRefNum") != null) {
              request.ECRRefNum = jin.Value<string>("ECRRefNum");
            }
            posLink.ReportRequest = request;
            ProcessTransResult ret = posLink.ProcessTrans();
            if (ret.Code != ProcessTransResultCode.OK) {
              return "";
            }
            ReportResponse rspns = posLink.ReportResponse;
            if (rspns == null || rspns.ResultCode == null) {
              return "";
            }
            jout.Add("ResultCode",        rspns.ResultCode);
            jout.Add("ResultTxt",         rspns.ResultTxt);
            jout.Add("Timestamp",         rspns.Timestamp);
            jout.Add("RefNum",            rspns.RefNum);
            jout.Add("ApprovedAmount",    rspns.ApprovedAmount);
            jout.Add("BogusAccountNum",   rspns.BogusAccountNum);
            jout.Add("CardType",          rspns.CardType);
            jout.Add("AuthCode",          rspns.AuthCode);
            jout.Add("ExtData",           rspns.ExtData);
            return jout.ToString();
          }
        }
        else if (op.Equals("BATCHCLOSE")) {
          // Unlike ASYNC.BATCHCLOSE, this blocks the calling thread until the terminal answers.
          return BatchClose(comm);
        }

        // Any op not matched above is sent as a payment whose TransType is parsed from the op name
        // itself.
        var prequest = new PaymentRequest();
        prequest.TransType = prequest.ParseTransType(op);
        prequest.TenderType = prequest.ParseTenderType(jin.Value<string>("TenderType"));
        if (jin.GetValue("ECRRefNum") != null) {
          prequest.ECRRefNum = jin.Value<string>("ECRRefNum");
        }
        // Optional SALE amounts are set only when their keys are present and are passed as
        // strings.
        if (op.Equals("SALE")) {
          prequest.Amount = jin.Value<string>("Amount");
          if (jin.GetValue("TipAmt") != null) {
            prequest.TipAmt = jin.Value<string>("TipAmt");
          }
          if (jin.GetValue("TaxAmt") != null) {
            prequest.TaxAmt = jin.Value<string>("TaxAmt");
          }
          if (jin.GetValue("CashBackAmt") != null) {
            prequest.CashBackAmt = jin.Value<string>("CashBackAmt");
          }
          if (jin.GetValue("SurchargeAmt") != null) {
            prequest.SurchargeAmt = jin.Value<string>("SurchargeAmt");
          }
          string extData = "";
          // Credit sales save signatures under root/sigs, creating the folder if needed, and add
          // ExtData tags that ask the terminal to capture a signature.
          if ("CREDIT".Equals(jin.Value<string>("TenderType"))) {
            string sigs = root + "/sigs";
            if (!Directory.Exists(sigs)) {
              Directory.CreateDirectory(sigs);
            }
            prequest.SigSavePath = sigs;
            extData += "<SignatureCapture>1</SignatureCapture><SignUploadFlag>1</SignUploadFlag><GetSign>1</GetSign>";
          }
          if (jin.GetValue("TipRequest") != null) {
            // TipRequest is read as an int and written back into a tag: 1 gives
            // "<TipRequest>1</TipRequest>"; a non-integer throws, so the call returns "".
            extData += "<TipRequest>" + jin.Value<int>("TipRequest").ToString() + "</TipRequest>";
          }
          prequest.ExtData = extData;
        }
        if (op.Equals("VOID")) {
          prequest.OrigRefNum = jin.Value<string>("OrigRefNum");
        }
        if (op.Equals("ADJUST")) {
          prequest.Amount = jin.Value<string>("Amount");
          prequest.OrigRefNum = jin.Value<string>("OrigRefNum");
        }
        if (op.Equals("RETURN")) {
          prequest.Amount = jin.Value<string>("Amount");
        }
        if (op.Equals("ISSUE")) {
          prequest.Amount = jin.Value<string>("Amount");
        }
        posLink.PaymentRequest = prequest;
        ProcessTransResult pret = posLink.ProcessTrans();
        // A failed transaction and a missing response both return "", the same value an exception
        // gives.
        if (pret.Code != ProcessTransResultCode.OK) {
          return "";
        }
        {
          PaymentResponse rspns = posLink.PaymentResponse;
          if (rspns == null || rspns.ResultCode == null) {
            return "";
          }
          jout.Add("ResultCode",        rspns.ResultCode);
          jout.Add("ResultTxt",         rspns.ResultTxt);
          jout.Add("Timestamp",         rspns.Timestamp);
          jout.Add("RefNum",            rspns.RefNum);
          jout.Add("ApprovedAmount",    rspns.ApprovedAmount);
          jout.Add("BogusAccountNum",   rspns.BogusAccountNum);
          jout.Add("CardType",          rspns.CardType);
          jout.Add("AuthCode",          rspns.AuthCode);
          jout.Add("SigFileName",       rspns.SigFileName);
          jout.Add("SignData",          rspns.SignData);
          jout.Add("RemainingBalance",  rspns.RemainingBalance);
          jout.Add("ExtData",           rspns.ExtData);
          return jout.ToString();
        }
      }
      catch (Exception e) {
        Console.WriteLine(e.StackTrace);
      }
      return "";
    }

    /// <summary>
    /// Copies only the keys present in jin; absent keys keep CommSetting's defaults.
    /// </summary>
    private static CommSetting CommSetting (JObject jin) {
      var setting = new CommSetting();
      if (jin.GetValue("TimeOut") != null) {
        setting.TimeOut = jin.Value<string>("TimeOut");
      }
      if (jin.GetValue("CommType") != null) {
        setting.CommType = jin.Value<string>("CommType");
      }
      if (jin.GetValue("DestIP") != null) {
        setting.DestIP = jin.Value<string>("DestIP");
      }
      if (jin.GetValue("DestPort") != null) {
        setting.DestPort = jin.Value<string>("DestPort");
      }
      if (jin.GetValue("SerialPort") != null) {
        setting.SerialPort = jin.Value<string>("SerialPort");
      }
      return setting;
    }

    /// <summary>
    /// A missing EDCType becomes "ALL"; the async path passes an empty JObject, so it always
    /// reports ALL.
    /// </summary>
    private static string BatchSummary (CommSetting comm, JObject jin) {
      var posLink = new PosLink();
      posLink.CommSetting = comm;
      posLink.LogManageMent = log;
      var request = new ReportRequest();
      request.TransType = request.ParseTransType("LOCALTOTALREPORT");
      string edc = jin.Value<string>("EDCType");
      if (edc == null) {
        edc = "ALL";
      }
      request.EDCType = request.ParseEDCType(edc);
      posLink.ReportRequest = request;
      ProcessTransResult ret = posLink.ProcessTrans();
      JObject jout = new JObject();
      if (ret.Code != ProcessTransResultCode.OK) {
        return "";
      }
      ReportResponse rspns = posLink.ReportResponse;
      jout.Add("ResultCode",        rspns.ResultCode);
      jout.Add("ResultTxt",         rspns.ResultTxt);
      jout.Add("BatchNum",          rspns.BatchNum);
      jout.Add("CreditCount",       rspns.CreditCount);
      jout.Add("CreditAmount",      rspns.CreditAmount);
      jout.Add("DebitCount",        rspns.DebitCount);
      jout.Add("DebitAmount",       rspns.DebitAmount);
      jout.Add("GiftCount",         rspns.GiftCount);
      jout.Add("GiftAmount",        rspns.GiftAmount);
      return jout.ToString();
    }

    private static string BatchSummary (JObject jin) {
      return BatchSummary(CommSetting(jin), jin);
    }

    /// <summary>
    /// On a non-OK result this returns "{}", an empty JSON object, rather than "".
    /// </summary>
    private static string BatchClose (CommSetting comm) {
      var posLink = new PosLink();
      posLink.CommSetting = comm;
      posLink.LogManageMent = log;
      var request = new BatchRequest();
      request.TransType = request.ParseTransType("BATCHCLOSE");
      posLink.BatchRequest = request;
      ProcessTransResult ret = posLink.ProcessTrans();
      JObject jout = new JObject();
      if (ret.Code == ProcessTransResultCode.OK) {
        BatchResponse rspns = posLink.BatchResponse;
        jout.Add("ResultCode",        rspns.ResultCode);
        jout.Add("ResultTxt",         rspns.ResultTxt);
        jout.Add("BatchNum",          rspns.BatchNum);
        jout.Add("CreditCount",       rspns.CreditCount);
        jout.Add("CreditAmount",      rspns.CreditAmount);
        jout.Add("DebitCount",        rspns.DebitCount);
        jout.Add("DebitAmount",       rspns.DebitAmount);
        jout.Add("GiftCount",         rspns.GiftCount);
        jout.Add("GiftAmount",        rspns.GiftAmount);
      }
      return jout.ToString();
    }

    /// <summary>
    /// Set by the form to the data directory before the page can send requests.
    /// </summary>
    public static string root = null;

    /// <summary>
    /// comm and log stay null until INIT; an earlier non-REM op hands nulls to PosLink.
    /// </summary>
    private static CommSetting comm = null;
    private static LogManagement log = null;
    private static string async_Result = "";
    /// <summary>
    /// Synchronized because background threads write entries while the UI thread reads them.
    /// </summary>
    private static Hashtable rem_Results = Hashtable.Synchronized(new Hashtable());

    /// <summary>
    /// A poll between the two assignments sees the close result; after that it sees the ALL
    /// summary.
    /// </summary>
    private static void async_BatchClose () {
      async_Result = BatchClose(comm);
      async_Result = BatchSummary(comm, new JObject());
      Console.WriteLine("async_BatchClose " + async_Result);
    }
    /// <summary>
    /// Same two stages as async_BatchClose, but per devno, rebuilding settings from the request
    /// each time.
    /// </summary>
    private static void rem_BatchClose (JObject jin) {
      string devno = jin.Value<string>("devno");
      rem_Results[devno] = BatchClose(CommSetting(jin));
      rem_Results[devno] = BatchSummary(CommSetting(jin), jin);
      Console.WriteLine("rem_BatchClose " + devno + " " + rem_Results[devno]);
    }
  }
}
