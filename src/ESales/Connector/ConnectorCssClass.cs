using System;

namespace Valnovo.ESales.Connector
{
    /// <summary>
    /// Provides css class names in accordance to ESales conventions. <br/>
    /// Obtain an instance of the class, then call method "forXXXX" to obtain a css class name.
    /// </summary>
    public sealed class CssClass
    {
        /// <summary>
        /// Every class name ends with this prefix followed by the ticket. For ticket "abc",
        /// ForClickNotification gives "eS-click eS-t-abc".
        /// </summary>
        private const string TicketPrefix = "eS-t-";
        private const string SiteOverlay = "eS-panel " + TicketPrefix;
        private const string AddingToCart = "eS-addingToCart " + TicketPrefix;
        private const string Click = "eS-click " + TicketPrefix;
        /// <summary>
        /// Combines the panel and click indicator classes in one value, ahead of the ticket class.
        /// </summary>
        private const string ClickAndSiteOverlay = "eS-panel eS-click " + TicketPrefix;
        private static readonly CssClass Instance = new CssClass();

        private CssClass()
        {
        }

        /// <summary>
        /// Returns an singleton instance of this class.
        /// </summary>
        /// <returns></returns>
        public static CssClass Get()
        {
            return Instance;
        }

        /// <summary>
        /// Resolves an eS ticket into a cssClass satisfying the following conditions. <br/>
        /// Notification indicator class required for:<br/>
        /// Triggers synchronous notification of displayed.<br/>
        /// Triggers rendering of the site overlay when the panel is displayed.<br/>
        /// <br/>
        /// May be combined with classes for "forSiteOverlay(String)", "forClickNotification(String)"
        /// and "forAddingToCardNotification(String)".
        /// The ticket is guaranteed not to match the notification indicator class suffixed with a single dash.
        /// </summary>
        public String ForSiteOverlay(String ticket)
        {
            // A null ticket is rejected instead of producing a class that ends in the bare prefix.
            // An empty ticket is still accepted.
            if (ticket == null)
                throw new NullReferenceException();
            return SiteOverlay + ticket;
        }

        /// <summary>
        /// Resolves an ESales ticket into a cssClass for asynchronous notification.
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns>an asynchronous notification cssClass</returns>
        public String ForClickNotification(String ticket)
        {
            if (ticket == null)
                throw new NullReferenceException();
            return Click + ticket;
        }

        /// <summary>
        /// Resolves an ESales ticket into a cssClass for asynchronous adding to cart notification.
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns>an asynchronous notification cssClass</returns>
        public String ForAddingToCartNotification(String ticket)
        {
            if (ticket == null)
                throw new NullReferenceException();
            return AddingToCart + ticket;
        }

        /// <summary>
        /// Resolves an ESales ticket into a cssClass for asynchronous notification and site overlay.
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns>an asynchronous notification cssClass</returns>
        public String ForClickNotificationAndSiteOverlay(String ticket)
        {
            if (ticket == null)
                throw new NullReferenceException();
            return ClickAndSiteOverlay + ticket;
        }
    }

    /// <summary>
    /// This exception is thrown if a subpanel is added twice to a Panel.
    /// </summary>
    public class DuplicateSubpanelException : Exception
    {
        public DuplicateSubpanelException()
        {
        }

        public DuplicateSubpanelException(string message)
            : base(message)
        {
        }
    }
}
