/*
 * Drives the running page end to end. Each test inserts a pipe-delimited request row and posts a
 * signed payment webhook over HTTP. It then reads the PGBankResponse rows for that order to see
 * what the page recorded. Fresh GUID order ids keep tests apart in the shared database. Failure
 * tests break a table by renaming it or adding a constraint, and restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;
using Xunit;

// Talks to the program that start.sh started: the page on 127.0.0.1:$PORT and its MariaDB database.
public class WebhookTests
{
    const string ConnectionString = "Server=/run/mysqld/mysqld.sock;Protocol=Unix;Database=pg;User ID=pg;Password=pg";
    static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "8080") + "/ResponseUPIRazorPay.aspx";
    static readonly HttpClient Client = new HttpClient();

    // Stores a pipe-delimited request of that many fields for a new order; the order id is also its TxnRefNo.
    static string StoreOrder(int fields = 16)
    {
        string orderId = "order_" + Guid.NewGuid().ToString("N");
        // The captured test expects index 2 as VPABuyer, 3 as Amount, 4 as AccountNo and 15 as
        // BankRefNo.
        string[] request = { "R", orderId, "buyer@upi", "250.00", "ACC42", "x", "BANK7", "7", "8", "9", "10", "11", "12", "13", "14", "BREF9" };
        using (var connection = new MySqlConnection(ConnectionString))
        using (var command = new MySqlCommand("INSERT INTO PGRazorpayRequest (sOrderId, sTxnRefNo, sRequestQuery) VALUES (@id, @id, @request)", connection))
        {
            command.Parameters.AddWithValue("@id", orderId);
            // With fields = 15, Take drops the last element, BREF9, leaving a request one field
            // short.
            command.Parameters.AddWithValue("@request", string.Join("|", request.Take(fields)));
            connection.Open();
            command.ExecuteNonQuery();
        }
        return orderId;
    }

    // Posts a payment event for the order as Razorpay does, signed unless a signature is given; returns the payment id.
    static string Send(string orderId, string status, string signature = null)
    {
        string paymentId = "pay_" + Guid.NewGuid().ToString("N");
        string body = "{\"event\":\"payment." + status + "\",\"payload\":{\"payment\":{\"entity\":{\"id\":\"" + paymentId + "\",\"order_id\":\"" + orderId
            + "\",\"amount\":25000,\"status\":\"" + status + "\",\"error_code\":\"BAD_REQUEST_ERROR\",\"error_description\":\"Payment declined\","
            + "\"acquirer_data\":{\"bank_transaction_id\":\"BT9\",\"rrn\":\"RRN9\"}}}}}";
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        // The default is the lowercase hex HMAC-SHA256 of the exact body bytes. A given signature
        // replaces it: 64 zeros have the right length but do not match.
        content.Headers.Add("X-Razorpay-Signature", signature ?? string.Concat(new HMACSHA256(Encoding.UTF8.GetBytes("RAZORPAY_WEBHOOK_SECRET"))
            .ComputeHash(Encoding.UTF8.GetBytes(body)).Select(b => b.ToString("x2"))));
        // Blocks on the response. EnsureSuccessStatusCode throws HttpRequestException on a non-2xx
        // status. The database-failure test relies on that, and every other call needs a success
        // even when nothing is recorded.
        Client.PostAsync(Url, content).Result.EnsureSuccessStatusCode();
        return paymentId;
    }

    // The responses recorded for the order: status, description and the recorded fields.
    static List<Tuple<string, string, string[]>> Recorded(string orderId)
    {
        var rows = new List<Tuple<string, string, string[]>>();
        using (var connection = new MySqlConnection(ConnectionString))
        using (var command = new MySqlCommand("SELECT sStatus, sStatusDescription, sResponseQuery FROM PGBankResponse WHERE sTxnRefNo = @id", connection))
        {
            command.Parameters.AddWithValue("@id", orderId);
            connection.Open();
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(Tuple.Create(reader.GetString(0), reader.GetString(1), reader.GetString(2).Split('&')));
        }
        return rows;
    }

    [Fact]
    public void CapturedPaymentRecordsSuccessWithRequestAndPaymentFields()
    {
        string orderId = StoreOrder();
        string paymentId = Send(orderId, "captured");
        // Assert.Single fails on zero rows or on duplicates, so exactly one response must be
        // stored.
        var row = Assert.Single(Recorded(orderId));
        Assert.Equal("SUCCESS", row.Item1);
        Assert.Equal("Transcation Success", row.Item2);
        foreach (string field in new[] { "TxnRefNo=" + orderId, "Amount=250.00", "VPABuyer=buyer@upi", "AccountNo=ACC42", "BankRefNo=BREF9",
            "UPIPaymentId=" + paymentId, "bank_transaction_id=BT9", "rrn=RRN9" })
            Assert.Contains(field, row.Item3);
    }

    [Fact]
    public void FailedPaymentRecordsFailWithErrorCodeAndDescription()
    {
        string orderId = StoreOrder();
        Send(orderId, "failed");
        var row = Assert.Single(Recorded(orderId));
        Assert.Equal("FAIL", row.Item1);
        Assert.Equal("BAD_REQUEST_ERROR | Payment declined", row.Item2);
    }

    [Fact]
    public void WebhooksThatMustNotBePassedOnRecordNothing()
    {
        string badSignature = StoreOrder();
        Send(badSignature, "captured", new string('0', 64));
        Assert.Empty(Recorded(badSignature));

        string answered = StoreOrder();
        Send(answered, "captured");
        // A second identical captured event for the same order must not add a second row.
        Send(answered, "captured");
        Assert.Single(Recorded(answered));

        // This order is never stored, so the page finds no request to match.
        string unknown = "order_" + Guid.NewGuid().ToString("N");
        Send(unknown, "captured");
        Assert.Empty(Recorded(unknown));

        string shortRequest = StoreOrder(15);
        Send(shortRequest, "captured");
        Assert.Empty(Recorded(shortRequest));
    }

    [Fact]
    public void DatabaseFailureAnswersAnErrorSoRazorpaySendsTheWebhookAgain()
    {
        string lookupFails = StoreOrder();
        // Renaming makes the page's request lookup fail. The finally block restores the table even
        // if the assertion fails, so later tests still find it.
        Execute("RENAME TABLE PGRazorpayRequest TO PGRazorpayRequestAway");
        try { Assert.Throws<HttpRequestException>(() => Send(lookupFails, "captured")); }
        finally { Execute("RENAME TABLE PGRazorpayRequestAway TO PGRazorpayRequest"); }
        Assert.Empty(Recorded(lookupFails));
        // Once the table is back, the retry records exactly one row, so the failed attempt saved
        // nothing.
        Send(lookupFails, "captured");
        Assert.Single(Recorded(lookupFails));

        string saveFails = StoreOrder();
        // The constraint rejects only this order's insert. The id holds only letters, digits and
        // underscore, so it can sit inside the quoted literal.
        Execute("ALTER TABLE PGBankResponse ADD CONSTRAINT away CHECK (sTxnRefNo <> '" + saveFails + "')");
        try { Assert.Throws<HttpRequestException>(() => Send(saveFails, "captured")); }
        finally { Execute("ALTER TABLE PGBankResponse DROP CONSTRAINT away"); }
        Send(saveFails, "captured");
        Assert.Single(Recorded(saveFails));
    }

    static void Execute(string sql)
    {
        using (var connection = new MySqlConnection(ConnectionString))
        using (var command = new MySqlCommand(sql, connection))
        {
            connection.Open();
            command.ExecuteNonQuery();
        }
    }

    [Fact]
    public void GetHashSha256GivesLowercaseHexHmac()
    {
        // printf '%s' '{"payload":{"payment":{}}}' | openssl dgst -sha256 -hmac RAZORPAY_WEBHOOK_SECRET
        Assert.Equal("0490481f367a7583b8ec8ff20cf09840d376ef2290e01c127c275a14d8173a2a",
            PaymentGateway_ResponseUPIRazorPay.GetHashSha256("{\"payload\":{\"payment\":{}}}", "RAZORPAY_WEBHOOK_SECRET"));
    }
}
