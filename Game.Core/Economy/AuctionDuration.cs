namespace Game.Core.Economy;

// Une option de vente aux enchères: la durée qu'elle donne à la vente et son coût.
public sealed record AuctionDuration(int Hours, int Fee);
