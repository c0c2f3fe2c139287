using System;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
	/// <summary>
	/// Plain data holder for a store payment transaction, handed to listeners through
	/// TransactionEventArgs.
	/// </summary>
	public class ApplePaymentTransaction
	{
		/// <summary>
		/// Gets or sets the product identifier.
		/// </summary>
		/// <value>The product identifier.</value>
		public string ProductIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the quantity.
        /// </summary>
        /// <value>The quantity.</value>
        public int Quantity { get; set; }

        /// <summary>
        /// Gets or sets the name of the application user.
        /// </summary>
        /// <value>The name of the application user.</value>
        public string ApplicationUserName { get; set; }

        /// <summary>
        /// Gets or sets the transaction identifier.
        /// </summary>
        /// <value>The transaction identifier.</value>
        public string TransactionIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the transaction date.
        /// </summary>
        /// <value>The transaction date.</value>
        public DateTime? TransactionDate { get; set; }

        /// <summary>
        /// Gets or sets the state of the transaction.
        /// </summary>
        /// <value>The state of the transaction.</value>
        public ApplePaymentTransactionState TransactionState { get; set; }
	}
}
