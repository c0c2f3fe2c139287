using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Torvoza.Common.Pomme
{
    /// <summary>
    /// An Apple receipt as the server's validation returns it (the App Store's verifyReceipt answer): its status and the
    /// purchases it holds.
    /// </summary>
    public class PommeReceipt
    {
        /// <summary>
        /// 0 when Apple found the receipt valid, else Apple's error code.
        /// </summary>
        public int Status { get; set; } = -1;

        /// <summary>
        /// The purchases of the receipt: its latest_receipt_info, else the in_app list of the receipt itself.
        /// </summary>
        public List<PommePurchase> Purchases { get; } = new List<PommePurchase>();

        /// <summary>
        /// Never returns null: a null answer gives Status -1 and no purchases. A non-empty
        /// latest_receipt_info wins, and an empty one falls back to receipt.in_app.
        /// </summary>
        public static PommeReceipt Extract(JObject answer)
        {
            PommeReceipt receipt = new PommeReceipt();
            if (answer == null)
            {
                return receipt;
            }

            // status is matched case-insensitively and only read when it is an integer, else -1
            // stays.
            if (answer.TryGetValue("status", StringComparison.OrdinalIgnoreCase, out JToken status) && status.Type == JTokenType.Integer)
            {
                receipt.Status = (int)status;
            }

            JArray purchases = answer["latest_receipt_info"] as JArray;
            if (purchases == null || purchases.Count == 0)
            {
                purchases = answer["receipt"]?["in_app"] as JArray;
            }

            if (purchases != null)
            {
                // Items of the array that are not objects are skipped.
                foreach (JObject purchase in purchases.Children<JObject>())
                {
                    receipt.Purchases.Add(new PommePurchase
                    {
                        ProductId = (string)purchase["product_id"],
                        PurchaseDateUtc = ReadMilliseconds(purchase["purchase_date_ms"]),
                        ExpiresDateUtc = ReadMilliseconds(purchase["expires_date_ms"]),
                        CancellationDateUtc = ReadMilliseconds(purchase["cancellation_date_ms"])
                    });
                }
            }

            return receipt;
        }

        // Apple gives the dates as milliseconds since 1970, in a string.
        private static DateTime? ReadMilliseconds(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Takes string or number tokens alike, e.g. 86400000 is one day after the 1970 epoch.
            // Unparsable text gives null, not an exception.
            if (long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ms))
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
            }

            return null;
        }
    }

    /// <summary>
    /// One purchase of a receipt.
    /// </summary>
    public class PommePurchase
    {
        public string ProductId { get; set; }
        public DateTime? PurchaseDateUtc { get; set; }
        public DateTime? ExpiresDateUtc { get; set; } // Only subscriptions have one.
        public DateTime? CancellationDateUtc { get; set; } // Set when Apple refunded the purchase.
    }
}
