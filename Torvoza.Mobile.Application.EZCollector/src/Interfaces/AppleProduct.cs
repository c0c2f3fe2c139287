namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    /// <summary>
    /// Plain data holder for a store product, handed to listeners in a list through
    /// ProductEventArgs.
    /// </summary>
    public class AppleProduct
    {
        /// <summary>
        /// Gets or sets the product identifier.
        /// </summary>
        /// <value>The product identifier.</value>
        public string ProductIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the localized description.
        /// </summary>
        /// <value>The localized description.</value>
        public string LocalizedDescription { get; set; }

        /// <summary>
        /// Gets or sets the localized title.
        /// </summary>
        /// <value>The localized title.</value>
        public string LocalizedTitle { get; set; }

        /// <summary>
        /// Gets or sets the content version.
        /// </summary>
        /// <value>The content version.</value>
        public string ContentVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is family shareable.
        /// </summary>
        /// <value><c>true</c> if this instance is family shareable; otherwise, <c>false</c>.</value>
        public bool IsFamilyShareable { get; set; }

        /// <summary>
        /// Gets or sets the price.
        /// </summary>
        /// <value>The price.</value>
        public decimal Price { get; set; }

        /// <summary>
        /// Gets or sets the price locale identifier.
        /// </summary>
        /// <value>The price locale identifier.</value>
        public string PriceLocaleId { get; set; }

        /// <summary>
        /// Gets or sets the subscription group identifier.
        /// </summary>
        /// <value>The subscription group identifier.</value>
        public string SubscriptionGroupIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the subscription number of units.
        /// </summary>
        /// <value>The subscription number of units.</value>
        public int SubscriptionNumberOfUnits { get; set; }

        /// <summary>
        /// Gets or sets the subscription unit.
        /// </summary>
        /// <value>The subscription unit.</value>
        public AppleProductPeriodUnit SubscriptionUnit { get; set; }
    }
}
