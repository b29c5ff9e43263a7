/*
 * Holds an immutable card with a deck Id, a rank and a suit. Identity, equality and hashing all go
 * by Id alone.
 */
using System;

namespace ObviZo.Core
{
    /// <summary>
    /// A card of the standard 54-card deck.
    /// </summary>
    public readonly struct DoudizhuCard : IEquatable<DoudizhuCard>
    {
        public int Id { get; }
        public DoudizhuRank Rank { get; }
        public DoudizhuSuit Suit { get; }

        public DoudizhuCard(int id, DoudizhuRank rank, DoudizhuSuit suit)
        {
            Id = id;
            Rank = rank;
            Suit = suit;
        }

        /// <summary>Black or Red joker.</summary>
        public bool IsJoker => Rank == DoudizhuRank.BlackJoker || Rank == DoudizhuRank.RedJoker;
        /// <summary>Three through Ace — ranks that can form chains.</summary>
        public bool IsChainRank => Rank >= DoudizhuRank.Three && Rank <= DoudizhuRank.Ace;

        /// <summary>
        /// Two cards with equal rank and suit but different Ids are unequal.
        /// </summary>
        public bool Equals(DoudizhuCard other) => Id == other.Id;
        public override bool Equals(object obj) => obj is DoudizhuCard c && Equals(c);
        /// <summary>
        /// Using the Id as the hash keeps hashing consistent with Equals.
        /// </summary>
        public override int GetHashCode() => Id;
        public static bool operator ==(DoudizhuCard left, DoudizhuCard right) => left.Equals(right);
        public static bool operator !=(DoudizhuCard left, DoudizhuCard right) => !left.Equals(right);
    }
}
