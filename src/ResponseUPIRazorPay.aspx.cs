/*
 * Handles a Razorpay payment webhook. It reads the raw request body, computes an HMAC-SHA256 hex
 * digest of it and compares that with the X-Razorpay-Signature header. Only on a match does it
 * parse the JSON and hand payload.payment.entity to setTransactionResponseParams. That method maps
 * the entity's status to SUCCESS or FAIL, loads the stored pipe-delimited request for the order,
 * and passes a NameValueCollection built from both to CommonMethods.ProcessBankResponse. The
 * strStatus and strRespMsg fields carry the outcome between these steps within one request.
 */
using FT;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft.Json;
using Microsoft.Practices.EnterpriseLibrary.Data;
using FT.GenericBL;
using FT.iNetNet;

public partial class PaymentGateway_ResponseUPIRazorPay : System.Web.UI.Page
{
    /// <summary>
    /// Outcome text, set by Page_Load on a signature mismatch or by setTransactionResponseParams,
    /// and passed on as StatusDescription.
    /// </summary>
    private string strRespMsg = string.Empty;
    /// <summary>
    /// Either "SUCCESS" or "FAIL" once a webhook has been handled; it is empty until then.
    /// </summary>
    private string strStatus = string.Empty;
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "Page_Load", "Razorpay Web Hook Response:", "PG");
            String documentContents;
            // The signature is computed over this exact text, so the body is read whole and
            // unchanged. Any reformatting before hashing would make the comparison fail.
            using (Stream receiveStream = Request.InputStream)
            {
                using (StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8))
                {
                    documentContents = readStream.ReadToEnd();
                }
            }
            FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "Page_Load", "Razorpay documentContents: " + documentContents, "PG");
            string strReceivedSignature = Request.Headers["X-Razorpay-Signature"];
            string EventId = Request.Headers["X-Razorpay-event-id"];
            // The result is lowercase hex, so the header must also be lowercase hex to match the
            // case-sensitive string equality below.
            string expectedSignature = GetHashSha256(documentContents, "RAZORPAY_WEBHOOK_SECRET");

            FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "Page_Load", "Event Id In Request Header: " + EventId, "PG");
            FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "Page_Load", "Expected Signature : " + expectedSignature, "PG");
            FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "Page_Load", "Received Signature In Request Header : " + strReceivedSignature, "PG");
            // A missing header reads as null, which never equals the non-null hash string, so such
            // requests take the FAIL branch.
            if (expectedSignature == strReceivedSignature)
            {

                // Member access is dynamic, so a body without payload.payment makes the next lines
                // dereference null and throw a binder exception. The outer catch logs it.
                dynamic paymentInfo = JsonConvert.DeserializeObject(documentContents);
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "Page_Load", "Razorpay details: " + paymentInfo, "PG");
                var payload = paymentInfo.payload;
                var payment = payload.payment;
                var entity = payment.entity;
                // The order id is only logged here. setTransactionResponseParams reads it again
                // from the entity.
                string strOrderID = entity.order_id.ToString();
                string paymentstatus = entity.status.ToString();

                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "Page_Load", "Razorpay Details: " + paymentInfo + "Razorpay payload: " + payload + "Razorpay payment: " + payment + "Razorpay entity: " + entity + "Razorpay order_id: " + strOrderID + "Razorpay paymentstatus: " + paymentstatus, "PG");


                setTransactionResponseParams(entity);
            }
            else
            {
                // On a mismatch there is no database lookup and no downstream processing, and the
                // request still completes without an error status.
                strStatus = "FAIL";
                strRespMsg = "Invalid signature passed";
            }

        }
        catch (Exception ex)
        {
            FT.PG.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "Page_Load", ex.ToString());
        }
    }

    /// <summary>
    /// Keys HMAC-SHA256 with the UTF-8 bytes of Key and hashes the UTF-8 bytes of text, giving 32
    /// bytes and so 64 hex characters. If an exception occurs, it logs it and returns whatever was
    /// built so far, usually an empty string.
    /// </summary>
    public static string GetHashSha256(string text, string Key)
    {
        string hashString = string.Empty;
        try
        {
            // Initialize the keyed hash object using the secret key as the key
            byte[] keyByte = new UTF8Encoding().GetBytes(Key);
            byte[] messageBytes = new UTF8Encoding().GetBytes(text);
            byte[] hashValue;
            using (HMACSHA256 hmacsha256 = new HMACSHA256(keyByte))
            {
                // Compute the hash of the input text
                hashValue = hmacsha256.ComputeHash(messageBytes);
            }
            // Format as hexadecimal string
            foreach (byte x in hashValue)
            {
                // The x2 format pads each byte to two digits, so byte 10 becomes "0a" rather than
                // "a", keeping the length fixed at 64.
                hashString += string.Format("{0:x2}", x);
            }
        }
        catch (Exception ex)
        {
            FT.LogWriter.WriteLog("BankRequest.cs", "GetHashSha256", ex.ToString(), "PG");
        }
        return hashString;
    }
    /// <summary>
    /// Runs stp_PGGetRazorpayRequest with the order id and returns sRequestQuery from the first row
    /// of the first table, or an empty string.
    /// </summary>
    public string GetRazorpayRequest(string strOrderID)
    {
        string strRequestQuery = string.Empty;
        try
        {
            FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "strOrderID: " + strOrderID + "PG_CONN_STRING: " + GenericConfigManager.PG_CONN_STRING, "PG");
            Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
            DataSet ds = db.ExecuteDataSet("stp_PGGetRazorpayRequest", strOrderID);
            // With two or more tables, rows in both yield an empty result. For example, if
            // Tables[0] has 1 row and Tables[1] has 0, the stored query is returned; if each has 1
            // row, the result is empty.
            if (ds.Tables.Count > 1)
            {
                if (ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0)
                {
                    strRequestQuery = string.Empty;
                }
                else if (ds.Tables[0].Rows.Count > 0)
                {
                    strRequestQuery = Convert.ToString(ds.Tables[0].Rows[0]["sRequestQuery"]);
                }
            }
            else if (ds.Tables[0].Rows.Count > 0)
            {
                strRequestQuery = Convert.ToString(ds.Tables[0].Rows[0]["sRequestQuery"]);
            }
        }
        catch (Exception ex)
        {
            FT.PG.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "GetRazorpayRequest", ex.ToString());
            // Rethrowing lets the caller's catch see a DbException and answer 500.
            throw;
        }
        FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "ResponseQuery: " + strRequestQuery, "PG");
        return strRequestQuery;
    }
    /// <summary>
    /// Turns a Razorpay payment entity into the collection expected by bank-response processing,
    /// using the stored request for the entity's order id.
    /// </summary>
    public void setTransactionResponseParams(dynamic PayObj)
    {
        try
        {
            FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "set Transaction Response Params: ", "PG");
            // Only "captured" counts as success; every other status is FAIL. An error_code "E1"
            // with description "declined" gives "E1 | declined".
            if (Convert.ToString(PayObj.status) != "captured")
            {
                strRespMsg = Convert.ToString(PayObj.error_code) + " | " + PayObj.error_description;
                strStatus = "FAIL";
            }
            else
            {
                strStatus = "SUCCESS";
                strRespMsg = "Transcation Success";
            }
            FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "Razorpay strRespMsg: " + strRespMsg, "PG");
            string strRequestQuery = GetRazorpayRequest(Convert.ToString(PayObj.order_id));
            // An empty query means no stored request was found, or both result tables had rows.
            // Nothing is passed on to bank-response processing in that case.
            if (strRequestQuery.Length > 0)
            {
                // Fields are used by position: 1 TxnRefNo, 2 VPABuyer, 3 Amount, 4 AccountNo, 6
                // BankId and 15 BankRefNo. A query with fewer than 16 fields throws
                // IndexOutOfRangeException, which is logged at the end but does not set 500.
                string[] strRequestFields = strRequestQuery.Split('|');
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "ResponseQuery: " + strRequestQuery, "PG");
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "Order_id: " + PayObj.order_id, "PG");
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "Amount: " + PayObj.amount, "PG");
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "Status: " + strStatus, "PG");
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "Id: " + PayObj.id, "PG");
                NameValueCollection responseCollection = new NameValueCollection();
                responseCollection.Add("BankRefNo", strRequestFields[15].Trim());
                responseCollection.Add("TxnRefNo", strRequestFields[1].Trim());
                // The amount comes from the stored request; the webhook's amount is only logged.
                responseCollection.Add("Amount", strRequestFields[3].Trim());
                // Local server time at processing, formatted with the current culture.
                responseCollection.Add("ResponseTime", Convert.ToString(System.DateTime.Now));
                responseCollection.Add("Status", strStatus);
                responseCollection.Add("StatusDescription", strRespMsg);
                responseCollection.Add("VPABuyer", strRequestFields[2].Trim());
                responseCollection.Add("AccountNo", strRequestFields[4].Trim());
                responseCollection.Add("UPIPaymentId", Convert.ToString(PayObj.id));
                // added for razorpay
                try
                {
                    // If acquirer_data is absent, reading it throws a binder exception. This inner
                    // catch keeps processing going without these two keys.
                    FT.LogWriter.WriteLog("BankResponse.cs", "ResultUPIRazorPay.aspx", "bank_transaction_id: " + Convert.ToString(PayObj.acquirer_data.bank_transaction_id), "PG");
                    FT.LogWriter.WriteLog("BankResponse.cs", "ResultUPIRazorPay.aspx", "rrn: " + Convert.ToString(PayObj.acquirer_data.rrn), "PG");

                    responseCollection.Add("bank_transaction_id", Convert.ToString(PayObj.acquirer_data.bank_transaction_id));
                    responseCollection.Add("rrn", Convert.ToString(PayObj.acquirer_data.rrn));
                }
                catch (Exception e)
                {
                    FT.PG.LogWriter.WriteLog("BankResponse.cs", "ResultUPIRazorPay.aspx new data points assignment", e.ToString());
                }
                string strBankId = strRequestFields[6].Trim();
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "BankId: " + strBankId, "PG");
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "Collection: " + Convert.ToString(responseCollection), "PG");
                // The returned string is only logged; no response body is written from it.
                string strResponseQuery = CommonMethods.ProcessBankResponse("ResultUPIRazorPay.aspx", strBankId, responseCollection, "");
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", "Razorpay response: " + strResponseQuery, "PG");
            }
            else
            {
                // Logged whenever GetRazorpayRequest returned an empty string, which covers both
                // empty cases described above.
                FT.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", " Limit already Updated. ", "PG");
            }
        }
        catch (Exception ex)
        {
            FT.PG.LogWriter.WriteLog("ResponseUPIRazorPay.aspx", "setTransactionResponseParams", ex.ToString());
            // A database failure answers 500, so that Razorpay sends the webhook again.
            if (ex is System.Data.Common.DbException) Response.StatusCode = 500;
        }
    }
}
