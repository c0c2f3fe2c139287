using System;
using System.Collections.Generic;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
	public class ProductEventArgs : EventArgs
	{
		/// <summary>
		/// Stores the caller's list reference without copying, so handlers see later changes to it;
		/// null is accepted as is.
		/// </summary>
		public ProductEventArgs(List<AppleProduct> _products)
		{
            Products = _products;
		}

		/// <summary>
		/// Gets the products.
		/// </summary>
		/// <value>The products.</value>
		public List<AppleProduct> Products { get; private set; }
	}

	public class TransactionEventArgs : EventArgs
	{
		/// <summary>
		/// The transaction reference is kept as given, and null is accepted.
		/// </summary>
		public TransactionEventArgs(ApplePaymentTransaction _transasction)
		{
			Transaction = _transasction;
		}

		/// <summary>
		/// Gets the transaction.
		/// </summary>
		/// <value>The transaction.</value>
		public ApplePaymentTransaction Transaction { get; private set; }
	}

	public class ReceiptRefreshEventArgs : EventArgs
	{
		/// <summary>
		/// The flag is fixed at construction; the setter is private.
		/// </summary>
		public ReceiptRefreshEventArgs(bool withFailure)
		{
			WithFailure = withFailure;
		}

		/// <summary>
		/// Gets the failure.
		/// </summary>
		/// <value>The failure.</value>
		public bool WithFailure { get; private set; }
	}
}
