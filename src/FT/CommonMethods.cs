/*
 * Turns a bank's response collection into a key=value query string, writes it to the gateway log
 * and saves it with stp_PGSaveBankResponse. The saved row carries the TxnRefNo, Status and
 * StatusDescription entries. The same string is then returned to the caller.
 */
using System.Collections.Specialized;
using System.Linq;
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.iNetNet
{
    public static class CommonMethods
    {
        // Records a bank's response for the collection's TxnRefNo and returns it as "key=value&key=value...".
        public static string ProcessBankResponse(string strPageName, string strBankId, NameValueCollection responseCollection, string strRemarks)
        {
            // Keys keep the collection's order, so TxnRefNo=A and Status=S become
            // "TxnRefNo=A&Status=S". Values are joined as they are.
            string strResponseQuery = string.Join("&", responseCollection.AllKeys.Select(key => key + "=" + responseCollection[key]));
            FT.LogWriter.WriteLog(strPageName, "ProcessBankResponse", "BankId: " + strBankId + " Response: " + strResponseQuery, "PG");
            Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
            // The stub binds these values by position as @p0 to @p4, so their order must match the
            // procedure's parameters. A missing key is passed as null.
            db.ExecuteNonQuery("stp_PGSaveBankResponse", responseCollection["TxnRefNo"], strBankId,
                responseCollection["Status"], responseCollection["StatusDescription"], strResponseQuery);
            return strResponseQuery;
        }
    }
}
