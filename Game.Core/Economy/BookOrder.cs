/*
 * Each order keeps fixed terms (id, owner, side, price, expiry) and two counters that only code in
 * this assembly changes as the order is filled. A BookMatch pairs an order with a quantity and
 * always prices that quantity at the order's resting price.
 */
namespace Game.Core.Economy {
    /// <summary>An order resting in a book: what is asked, until when, and what has traded so far.</summary>
    public sealed class BookOrder {
        public long Id { get; }
        public string Owner { get; }
        public OrderSide Side { get; }
        public int Price { get; }
        public System.DateTimeOffset Expires { get; }

        /// <summary>
        /// Units still on offer. The book lowers this on each fill and removes the order when it
        /// reaches zero.
        /// </summary>
        public int Remaining { get; internal set; }
        /// <summary>
        /// A running coin total of price times quantity over all fills. For example, two fills of 3
        /// at 10 give 60.
        /// </summary>
        public long Traded { get; internal set; }

        public BookOrder(long id, string owner, OrderSide side, int price, int remaining,
            System.DateTimeOffset expires, long traded = 0) {
            Id = id;
            Owner = owner;
            Side = side;
            Price = price;
            Expires = expires;
            Remaining = remaining;
            Traded = traded;
        }
    }

    /// <summary>Some of an order resting in a book, at the price it rests at.</summary>
    public readonly record struct BookMatch(BookOrder Maker, int Quantity) {
        public int Price => Maker.Price;

        /// <summary>What the buyer pays for it — the price the order rests at, not the crossing one.</summary>
        public long Value => (long)Maker.Price * Quantity;
    }
}
