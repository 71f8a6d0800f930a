/*
 * Keeps the resting orders for one item in two price-sorted sides, plus an index by id that every
 * add and remove keeps in step with them. A caller asks Match for the orders an incoming order
 * crosses, settles each with Fill, and then may Add the leftover. Add refuses anything that would
 * cross, so the best bid always stays below the best offer. Depth, Best and Expired only read the
 * book, and Remove serves cancels and expiry as well as Fill.
 */
namespace Game.Core.Economy {
    /// <summary>
    /// The orders resting for one item: how much is asked for it, and at what price — and who asked.
    /// It carries no time, so the same orders close to the same trades whatever the moment.
    /// </summary>
    public sealed class OrderBook {
        // A side sorted best first: a bid from the priciest, an offer from the cheapest. The id keeps
        // the order perfect — two orders at the same price still both have a place.
        private readonly System.Collections.Generic.SortedSet<BookOrder> _buys = new(System.Collections.Generic.Comparer<BookOrder>.Create(
            (a, b) => b.Price == a.Price ? a.Id.CompareTo(b.Id) : b.Price.CompareTo(a.Price)));

        /// <summary>
        /// Sorted by ascending price and then by id, so Min is the cheapest offer and, at an equal
        /// price, the lowest id comes first.
        /// </summary>
        private readonly System.Collections.Generic.SortedSet<BookOrder> _sells = new(System.Collections.Generic.Comparer<BookOrder>.Create(
            (a, b) => a.Price == b.Price ? a.Id.CompareTo(b.Id) : a.Price.CompareTo(b.Price)));

        /// <summary>
        /// Every resting order sits here and in exactly one side set, and only Add and Remove
        /// change either.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, BookOrder> _orders = new();

        public System.Collections.Generic.IReadOnlyCollection<BookOrder> Orders => _orders.Values;

        /// <summary>
        /// Returns null when no order has this id.
        /// </summary>
        public BookOrder Find(long id) => System.Collections.Generic.CollectionExtensions.GetValueOrDefault(_orders, id);

        public int CountOf(string owner) => System.Linq.Enumerable.Count(_orders.Values, o => o.Owner == owner);

        /// <summary>The best price resting on this side — the highest bid or the lowest offer.</summary>
        public int? Best(OrderSide side) => Side(side).Min?.Price;

        /// <summary>Whether <paramref name="owner"/> would meet one of their own orders — a wash trade.</summary>
        public bool MeetsOwn(string owner, OrderSide side, int price)
            => System.Linq.Enumerable.Any(Crossing(side, price), o => o.Owner == owner);

        /// <summary>
        /// Takes what is best for the taker: a bid for an amount meets the lowest sell orders, an
        /// offer meets the highest buy orders. It takes no more than they offer, and per order is exact.
        /// The orders themselves are not taken from the book — the caller settles each and takes it.
        /// </summary>
        public System.Collections.Generic.List<BookMatch> Match(OrderSide side, int price, int quantity) {
            // Walks the crossing orders best first, taking from each the lesser of what is still
            // wanted and what it has. For example, buying 10 at 12 against sells of 5@10, 8@11 and
            // 3@13 yields 5@10 and then 5@11, and 13 never crosses.
            var matches = new System.Collections.Generic.List<BookMatch>();
            foreach (var order in Crossing(side, price)) {
                // Once the amount is met, the loop stops. An amount of zero yields an empty list.
                if (quantity == 0) {
                    break;
                }

                int take = System.Math.Min(quantity, order.Remaining);
                matches.Add(new BookMatch(order, take));
                quantity -= take;
            }

            return matches;
        }

        public void Add(BookOrder order) {
            System.ArgumentNullException.ThrowIfNull(order);
            if (order.Remaining < 1 || order.Price < 1) {
                throw new System.ArgumentException($"The order {order.Id} is for {order.Remaining} at {order.Price}.", nameof(order));
            }

            // An order that could trade at once must be matched and filled first. Only the
            // leftover may rest.
            if (System.Linq.Enumerable.Any(Crossing(order.Side, order.Price))) {
                throw new System.ArgumentException($"The order {order.Id} at {order.Price} would cross the book.", nameof(order));
            }

            // Indexed before the side set, so a duplicate id throws and leaves both collections
            // untouched.
            if (!_orders.TryAdd(order.Id, order)) {
                throw new System.ArgumentException($"The order {order.Id} is in the book already.", nameof(order));
            }

            Side(order.Side).Add(order);
        }

        /// <summary>Trades an amount against an order at the price it rests at, and takes it off the book once it is gone.</summary>
        public void Fill(BookMatch match) {
            var order = match.Maker;
            // The quantity must lie between 1 and what the order still has.
            if (match.Quantity < 1 || match.Quantity > order.Remaining) {
                throw new System.ArgumentException($"The order {order.Id} has {order.Remaining}, not {match.Quantity}.", nameof(match));
            }

            // An overflow throws here, before Remaining changes, so a failed fill leaves the order
            // as it was.
            order.Traded = checked(order.Traded + match.Value);
            order.Remaining -= match.Quantity;
            if (order.Remaining == 0) {
                Remove(order.Id);
            }
        }

        /// <summary>
        /// Takes an order off the book — emptied, cancelled or expired alike. Reports whether it was there.
        /// </summary>
        public bool Remove(long id) {
            // Takes the order out of the index so the side set can find it by its price and id.
            if (!_orders.Remove(id, out var order)) {
                return false;
            }

            Side(order.Side).Remove(order);
            return true;
        }

        /// <summary>
        /// The orders whose time has run out, by id — so the order is fixed and not something a
        /// dictionary happened to leave there.
        /// </summary>
        public System.Collections.Generic.List<BookOrder> Expired(System.DateTimeOffset now)
            => [.. System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(_orders.Values, o => o.Expires <= now), o => o.Id)];

        /// <summary>
        /// The book by level, best first — how much is taken or offered at each price its traders asked.
        /// A level is the sum of the quantities its orders rest at.
        /// </summary>
        public System.Collections.Generic.List<(int Price, long Volume)> Depth(OrderSide side, int levels) {
            var depth = new System.Collections.Generic.List<(int Price, long Volume)>();
            // The side set yields orders grouped by price, so equal prices arrive next to each
            // other.
            foreach (var order in Side(side)) {
                // Orders at the same price as the last level are merged into it, even after the
                // level limit is reached. For example, sells of 5@10, 2@10 and 4@11 with one level
                // give [(10, 7)].
                if (depth.Count > 0 && depth[^1].Price == order.Price) {
                    depth[^1] = (order.Price, depth[^1].Volume + order.Remaining);
                    continue;
                }

                // Stops only when a new price would open one level too many. A limit of zero
                // returns an empty list.
                if (depth.Count == levels) {
                    break;
                }

                depth.Add((order.Price, order.Remaining));
            }

            return depth;
        }

        /// <summary>
        /// Any side other than Buy reads the sell orders.
        /// </summary>
        private System.Collections.Generic.SortedSet<BookOrder> Side(OrderSide side)
            => side == OrderSide.Buy ? _buys : _sells;

        /// <summary>The orders on the other side that reach <paramref name="price"/>, best first.</summary>
        private System.Collections.Generic.IEnumerable<BookOrder> Crossing(OrderSide side, int price)
            => side == OrderSide.Buy
                ? System.Linq.Enumerable.TakeWhile(_sells, o => o.Price <= price)
                : System.Linq.Enumerable.TakeWhile(_buys, o => o.Price >= price);
    }
}
