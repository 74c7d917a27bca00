/*
 * These are the shapes of the two JSON files Worker reads: a card-payment file and its matching
 * fiscal receipt file. Only order_id, paymentid and status from the first, and url from the
 * second, are used; the other fields are parsed but never read.
 */
using Newtonsoft.Json;

namespace EvmeRia
{
    public class CpayFileData
    {
        /// <summary>
        /// Builds the receipt file name ord_fiskal_{order_id}.json.
        /// </summary>
        [JsonProperty("order_id")]
        public string? OrderId { get; set; }

        [JsonProperty("paymentid")]
        public string? PaymentId { get; set; }

        [JsonProperty("totalsum")]
        public decimal? TotalSum { get; set; }

        [JsonProperty("transactionId")]
        public string? TransactionId { get; set; }

        [JsonProperty("chargeId")]
        public string? ChargeId { get; set; }

        [JsonProperty("maskedPan")]
        public string? MaskedPan { get; set; }

        /// <summary>
        /// Must equal PAID, in any letter case, before the file is processed.
        /// </summary>
        [JsonProperty("status")]
        public string? Status { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("fiskal_url")]
        public string? FiskalUrl { get; set; }
    }

    public class FiscalFileData
    {
        /// <summary>
        /// This is the link sent to the API; a blank value leaves both files in place for retry.
        /// </summary>
        [JsonProperty("url")]
        public string? Url { get; set; }

        [JsonProperty("terminalId")]
        public string? TerminalId { get; set; }

        [JsonProperty("receiptNo")]
        public string? ReceiptNo { get; set; }

        [JsonProperty("fiscaledOn")]
        public string? FiscaledOn { get; set; }

        [JsonProperty("cash")]
        public decimal? Cash { get; set; }

        [JsonProperty("card")]
        public decimal? Card { get; set; }

        [JsonProperty("eps")]
        public decimal? Eps { get; set; }
    }
}
