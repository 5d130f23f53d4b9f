/*
 * Bridges a string-command interface to a single payment-device connector. Send takes an operation
 * name plus an argument string (usually JSON), builds the matching SDK request and fires it on the
 * shared static connector. Results arrive later through the nested listener, which flattens each
 * response into JSON and forwards it through the static callback. CONNECT must run first: every
 * other operation is skipped while conn is null. callback must be assigned before device events
 * arrive, because every listener event goes through it.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Melsalio;

using com.clover.remote.order;
using com.clover.remotepay.sdk;
using com.clover.remotepay.transport;
using com.clover.sdk.v3.payments;
using Newtonsoft.Json.Linq;

using System.Drawing.Drawing2D;

namespace Gateway
{
    public static class Clover
    {
        /// <summary>
        /// Assigned from outside; every device event and response is forwarded through it.
        /// </summary>
        public static Callback callback;

        /// <summary>
        /// The one live connector; null before CONNECT and after DISCONNECT.
        /// </summary>
        static ICloverConnector conn;
        /// <summary>
        /// Kept so the same instance can be detached before conn is disposed.
        /// </summary>
        static CloverListener listener;

        /// <summary>
        /// Logs the outgoing text, then hands it to the callback as a one-element object array
        /// under the name "gw_clover"; the nested listener calls this for every event it reports.
        /// </summary>
        static private void Callback(String args)
        {
            Console.WriteLine("<<<<< " + args);
            callback.Callback("gw_clover", new Object[] { args });
        }

        /// <summary>
        /// The op checks are independent, case-sensitive ifs rather than else-ifs, so an unknown op
        /// only gets logged. CONNECT and DISCONNECT are handled before the null check on conn, so
        /// they work with or without a connector.
        /// </summary>
        public static void Send(String op, String args)
        {
            Console.WriteLine(">>>>> " + op + " " + args);

            //CONNECT
            if (op.Equals("CONNECT"))
            {
                // A repeated CONNECT detaches and disposes the old connector first, so connectors
                // are replaced rather than stacked.
                if (conn != null)
                {
                    if (listener != null) conn.RemoveCloverConnectorListener(listener);
                    conn.Dispose();
                }
                conn = CloverConnectorFactory.CreateUsbConnector("X.X.X.X", "XXX", "1", false);
                listener = new CloverListener(conn);
                // The listener is attached before InitializeConnection, so the DeviceConnected and
                // DeviceReady events that follow are caught; Send returns before the device is
                // ready.
                conn.AddCloverConnectorListener(listener);
                conn.InitializeConnection();
            }

            //DISCONNECT
            if (op.Equals("DISCONNECT"))
            {
                // DISCONNECT with no connector does nothing.
                if (conn != null)
                {
                    if (listener != null)
                    {
                        conn.RemoveCloverConnectorListener(listener);
                        listener = null;
                    }
                    conn.Dispose();
                    conn = null;
                }
            }

            //SOMETHING COMMON
            if (conn != null)
            {

                //STATUS OF THE DEVICE
                if (op.Equals("STATUS"))
                {
                    // The answer comes back through OnRetrieveDeviceStatusResponse.
                    conn.RetrieveDeviceStatus(new RetrieveDeviceStatusRequest());
                }

                //COMMON FOR SALE AND AUTH
                if (op.Equals("SALE") || op.Equals("AUTH"))
                {
                    // Sale and auth share one base-typed request, so the common fields are set
                    // once; op only picks the concrete type.
                    TransactionRequest req;
                    if (op.Equals("SALE"))
                    {
                        req = new SaleRequest();
                    }
                    else
                    {
                        req = new AuthRequest();
                    }

                    // args must be a JSON object; invalid JSON makes Parse throw, and the
                    // exception leaves Send.
                    JObject xo = JObject.Parse(args);

                    // Absent keys leave the request's defaults; for example
                    // {"ExternalId":"A1","Amount":1250} sets both fields.
                    if (xo.GetValue("ExternalId") != null) req.ExternalId = xo.Value<String>("ExternalId");
                    if (xo.GetValue("Amount") != null) req.Amount = xo.Value<long>("Amount");
                    // Signatures and payment confirmations are auto-accepted, which pairs with the
                    // empty OnConfirmPaymentRequest override below.
                    req.AutoAcceptSignature = true;
                    req.AutoAcceptPaymentConfirmations = true;

                    // SALE asks for the tip on screen before payment and takes the signature on
                    // screen; AUTH takes the signature on paper, and its tip can be added later
                    // with ADJUST.
                    if (op.Equals("SALE"))
                    {
                        ((SaleRequest)req).TipMode = TipMode.ON_SCREEN_BEFORE_PAYMENT;
                        req.SignatureEntryLocation = DataEntryLocation.ON_SCREEN;
                    }
                    else
                    {
                        req.SignatureEntryLocation = DataEntryLocation.ON_PAPER;
                    }

                    if (op.Equals("SALE"))
                    {
                        conn.Sale((SaleRequest)req);
                    }
                    else
                    {
                        conn.Auth((AuthRequest)req);
                    }
                }

                //ADJUST TIP
                if (op.Equals("ADJUST"))
                {
                    // The ids expected here match the PaymentId and OrderId fields that
                    // OnPaymentResponse puts under "Payment" in its callback JSON.
                    TipAdjustAuthRequest treq = new TipAdjustAuthRequest();

                    JObject xo = JObject.Parse(args);
                    if (xo.GetValue("OrderId") != null) treq.OrderID = xo.Value<String>("OrderId");
                    if (xo.GetValue("PaymentId") != null) treq.PaymentID = xo.Value<String>("PaymentId");
                    if (xo.GetValue("TipAmount") != null) treq.TipAmount = xo.Value<long>("TipAmount");

                    conn.TipAdjustAuth(treq);
                }

                //VOID
                if (op.Equals("VOID"))
                {
                    VoidPaymentRequest vreq = new VoidPaymentRequest();

                    JObject xo = JObject.Parse(args);
                    if (xo.GetValue("PaymentId") != null) vreq.PaymentId = xo.Value<String>("PaymentId");
                    // Every void is sent with the same fixed reason.
                    vreq.VoidReason = "USER_CANCEL";

                    conn.VoidPayment(vreq);
                }

                //REFUND
                if (op.Equals("REFUND"))
                {
                    // A manual refund names no earlier payment; only ExternalId and Amount are
                    // read.
                    ManualRefundRequest mref = new ManualRefundRequest();

                    JObject xo = JObject.Parse(args);

                    if (xo.GetValue("ExternalId") != null) mref.ExternalId = xo.Value<String>("ExternalId");
                    if (xo.GetValue("Amount") != null) mref.Amount = xo.Value<long>("Amount");

                    conn.ManualRefund(mref);
                }

                //CLOSEOUT
                if (op.Equals("CLOSEOUT"))
                {
                    // The batch summary is reported by OnCloseoutResponse.
                    conn.Closeout(new CloseoutRequest());
                }

                //WELCOME
                if (op.Equals("WELCOME"))
                {
                    conn.ShowWelcomeScreen();
                }

                //THANKYOU
                if (op.Equals("THANKYOU"))
                {
                    conn.ShowThankYouScreen();
                }

                //MESSAGE
                if (op.Equals("MESSAGE"))
                {
                    // Unlike the other ops, args is passed as raw text here, not parsed as JSON.
                    conn.ShowMessage(args);
                }

                //RECEIPT
                if (op.Equals("RECEIPT"))
                {
                    // Every display value is a string. For example
                    // {"items":[{"name":"Tea","price":"2.50"}],"total":"2.50"} gives one line item
                    // with quantity "1", total "2.50", and empty subtotal and tax.
                    DisplayOrder order = DisplayFactory.createDisplayOrder();

                    JObject jo = JObject.Parse(args);

                    if (jo.GetValue("items") != null)
                    {
                        // Each entry of items must be a JSON object, or the cast in the foreach
                        // throws.
                        foreach (JObject io in jo.Value<JArray>("items"))
                        {
                            DisplayLineItem item = DisplayFactory.createDisplayLineItem();
                            // A missing name or price shows as "?", and a missing quantity
                            // defaults to "1".
                            item.name = (io.GetValue("name") == null ? "?" : io.Value<String>("name"));
                            item.price = (io.GetValue("price") == null ? "?" : io.Value<String>("price"));
                            item.quantity = (io.GetValue("quantity") == null ? "1" : io.Value<String>("quantity"));
                            order.addDisplayLineItem(item);
                        }
                    }

                    order.subtotal = (jo.GetValue("subtotal") == null ? "" : jo.Value<String>("subtotal"));
                    order.tax = (jo.GetValue("tax") == null ? "" : jo.Value<String>("tax"));
                    order.total = (jo.GetValue("total") == null ? "" : jo.Value<String>("total"));

                    conn.ShowDisplayOrder(order);
                }

                //PRINT
                if (op.Equals("PRINT"))
                {
                    // Text is printed as a rendered image rather than sent as text.
                    PrintRequest req = new PrintRequest();

                    JObject jo = JObject.Parse(args);
                    // The id is a 15-digit local timestamp, from two-digit year to milliseconds.
                    req.printRequestId = DateTime.Now.ToString("yyMMddHHmmssfff");

                    if (jo.GetValue("Text") != null)
                    {
                        // Lines split only on '\n', so with "\r\n" line ends each line keeps a
                        // trailing '\r'.
                        String[] lines = jo.Value<String>("Text").Split('\n');

                        //PRINT SENDS A 384 X 32 LINES

                        int width = 384;
                        int lineHeight = 32;
                        // The height grows with the line count; for example three lines give a 384
                        // x 96 bitmap. An empty Text still splits into one empty line, giving 384
                        // x 32.
                        int height = lineHeight * lines.Length;

                        // The bitmap stays undisposed here because it goes into req.images and is
                        // sent below.
                        Bitmap bmp = new Bitmap(width, height);
                        Graphics graph = Graphics.FromImage(bmp);
                        graph.SmoothingMode = SmoothingMode.AntiAlias;

                        //WHITE BACKGROUND
                        graph.FillRectangle(System.Drawing.Brushes.White, 0, 0, width, height);

                        //BLACK TEXT, ONE ROW PER LINE
                        Font fnt = new Font("Lucida Sans Typewriter", 14);
                        for (int i = 0; i < lines.Length; i++)
                        {
                            // Line i is drawn at y = i * 32 with no wrapping, so text wider than
                            // 384 pixels is cut off at the right edge.
                            graph.DrawString(lines[i], fnt, System.Drawing.Brushes.Black, 0, i * lineHeight);
                        }
                        fnt.Dispose();

                        graph.Flush();
                        // The graphics context is flushed and released before the bitmap is handed
                        // to the request.
                        graph.Dispose();

                        req.images = new List<Bitmap>();
                        req.images.Add(bmp);
                    }

                    // Without a Text key, the request is still sent, with no images set.
                    conn.Print(req);
                }
            }
        }

        /// <summary>
        /// Each override calls the base handler first, then reports a short status string or a JSON
        /// summary through Callback.
        /// </summary>
        class CloverListener : DefaultCloverConnectorListener
        {
            public CloverListener(ICloverConnector conn) : base(conn) { }

            public override void OnDeviceReady(com.clover.remotepay.sdk.MerchantInfo mi)
            {
                base.OnDeviceReady(mi);

                Callback("DeviceReady");
            }

            public override void OnDeviceConnected()
            {
                base.OnDeviceConnected();

                Callback("DeviceConnected");
            }

            public override void OnDeviceDisconnected()
            {
                // Unlike connect, a disconnect is not reported through the callback.
                base.OnDeviceDisconnected();
            }

            public override void OnDeviceError(CloverDeviceErrorEvent ev)
            {
                base.OnDeviceError(ev);

                Callback("DeviceError");
            }

            public override void OnRetrieveDeviceStatusResponse(RetrieveDeviceStatusResponse res)
            {
                base.OnRetrieveDeviceStatusResponse(res);

                // This reports the same "DeviceReady" string as OnDeviceReady, so the receiver
                // sees a status reply and a ready event the same way.
                Callback("DeviceReady");
            }

            /// <summary>
            /// Builds the common envelope shared by every JSON response; Result is written as the
            /// name of its enum value.
            /// </summary>
            private JObject JOut(BaseResponse res)
            {
                JObject data = new JObject();
                data.Add("Success", res.Success);
                data.Add("Result", res.Result.ToString());
                data.Add("Reason", res.Reason);
                data.Add("Message", res.Message);
                return data;
            }

            /// <summary>
            /// Shared by sale and auth. It adds a "Payment" object only when one is present, and
            /// card fields only when a card transaction is present.
            /// </summary>
            private void OnPaymentResponse(PaymentResponse res)
            {
                JObject joOut = JOut(res);

                if (res.Payment != null)
                {
                    JObject joPayment = new JObject();
                    joPayment.Add("PaymentId", res.Payment.id);
                    joPayment.Add("CreatedTime", res.Payment.createdTime);
                    joPayment.Add("Amount", res.Payment.amount);
                    joPayment.Add("TipAmount", res.Payment.tipAmount);

                    if (res.Payment.order != null)
                    {
                        joPayment.Add("OrderId", res.Payment.order.id);
                    }

                    if (res.Payment.cardTransaction != null)
                    {
                        joPayment.Add("ReferenceId", res.Payment.cardTransaction.referenceId);
                        joPayment.Add("AuthCode", res.Payment.cardTransaction.authCode);
                        joPayment.Add("Last4", res.Payment.cardTransaction.last4);
                        joPayment.Add("CardType", res.Payment.cardTransaction.cardType.ToString());
                        joPayment.Add("CardHolderName", res.Payment.cardTransaction.cardholderName);
                        joPayment.Add("EntryType", res.Payment.cardTransaction.entryType.ToString());
                        if (res.Payment.cardTransaction.extra != null)
                        {
                            JObject extra = new JObject();
                            // Every entry of the card transaction's extra map is logged and copied
                            // as a string property under "Extra".
                            foreach (KeyValuePair<String, String> pair in res.Payment.cardTransaction.extra)
                            {
                                Console.WriteLine(pair.Key + "=" + pair.Value);
                                extra.Add(pair.Key, pair.Value);
                            }
                            joPayment.Add("Extra", extra);
                        }
                    }

                    joOut.Add("Payment", joPayment);
                }

                // Encodes strokes as text: each stroke starts with "0,65535", each point adds
                // "^x,y", and the whole string ends with "^~,~". For example, one stroke through
                // (1,2) and (3,4) gives "0,65535^1,2^3,4^~,~".
                if (res.Signature != null)
                {
                    String str = "";

                    for (int i = 0; i < res.Signature.strokes.Count; i++)
                    {
                        Signature2.Stroke stroke = res.Signature.strokes[i];
                        str += "0,65535";
                        for (int j = 0; j < stroke.points.Count; j++)
                        {
                            Signature2.Point point = stroke.points[j];
                            str += "^" + point.x + "," + point.y;
                        }
                    }

                    str += "^~,~";

                    Console.WriteLine(str);

                    joOut.Add("Signature", str);
                }

                // The whole object, with any nested Payment and Signature, is serialized and sent
                // as one string.
                Callback(joOut.ToString());
            }

            public override void OnSaleResponse(SaleResponse res)
            {
                base.OnSaleResponse(res);
                OnPaymentResponse(res);
            }

            public override void OnAuthResponse(AuthResponse res)
            {
                base.OnAuthResponse(res);
                OnPaymentResponse(res);
            }

            /// <summary>
            /// Left empty without calling base; confirmations are already auto-accepted by the
            /// flags set in Send.
            /// </summary>
            public override void OnConfirmPaymentRequest(ConfirmPaymentRequest req)
            {
            }

            /// <summary>
            /// Unlike payments, the tip-adjust result is flat, with PaymentId and TipAmount at the
            /// top level of the JSON.
            /// </summary>
            public override void OnTipAdjustAuthResponse(TipAdjustAuthResponse res)
            {
                base.OnTipAdjustAuthResponse(res);

                JObject joOut = JOut(res);
                joOut.Add("PaymentId", res.PaymentId);
                joOut.Add("TipAmount", res.TipAmount);

                Callback(joOut.ToString());
            }

            public override void OnVoidPaymentResponse(VoidPaymentResponse res)
            {
                base.OnVoidPaymentResponse(res);

                JObject joOut = JOut(res);
                // PaymentId is always written, as null when the response has no payment.
                joOut.Add("PaymentId", res.Payment != null ? res.Payment.id : null);

                if (res.Payment != null)
                {
                    JObject joPayment = new JObject();
                    joPayment.Add("ModifiedTime", res.Payment.modifiedTime);

                    if (res.Payment.cardTransaction != null)
                    {
                        joPayment.Add("ReferenceId", res.Payment.cardTransaction.referenceId);
                        joPayment.Add("AuthCode", res.Payment.cardTransaction.authCode);
                    }

                    joOut.Add("Payment", joPayment);
                }

                Callback(joOut.ToString());
            }

            public override void OnManualRefundResponse(ManualRefundResponse res)
            {
                base.OnManualRefundResponse(res);

                JObject joOut = JOut(res);

                // The refund is reported under "Credit" in the same shape as a payment, but
                // without tip, order or extra fields.
                if (res.Credit != null)
                {
                    JObject joCredit = new JObject();
                    joCredit.Add("CreditId", res.Credit.id);
                    joCredit.Add("CreatedTime", res.Credit.createdTime);
                    joCredit.Add("Amount", res.Credit.amount);

                    if (res.Credit.cardTransaction != null)
                    {
                        joCredit.Add("ReferenceId", res.Credit.cardTransaction.referenceId);
                        joCredit.Add("AuthCode", res.Credit.cardTransaction.authCode);
                        joCredit.Add("Last4", res.Credit.cardTransaction.last4);
                        joCredit.Add("CardType", res.Credit.cardTransaction.cardType.ToString());
                        joCredit.Add("CardHolderName", res.Credit.cardTransaction.cardholderName);
                        joCredit.Add("EntryType", res.Credit.cardTransaction.entryType.ToString());
                    }

                    joOut.Add("Credit", joCredit);
                }

                Callback(joOut.ToString());
            }

            public override void OnCloseoutResponse(CloseoutResponse res)
            {
                base.OnCloseoutResponse(res);

                JObject joOut = JOut(res);

                // Count and Total come from the batch's transaction count and total amount.
                if (res.Batch != null)
                {
                    JObject joBatch = new JObject();
                    joBatch.Add("BatchId", res.Batch.id);
                    joBatch.Add("Count", res.Batch.txCount);
                    joBatch.Add("Total", res.Batch.totalBatchAmount);

                    joOut.Add("Batch", joBatch);
                }

                Callback(joOut.ToString());
            }

            public override void OnPrintJobStatusResponse(PrintJobStatusResponse res)
            {
                // Only the common envelope is reported, and base is not called.
                Callback(JOut(res).ToString());
            }
        }
    }
}
