/*
 * Pairs an item tag with its string arguments and gives the pair value equality: specs match when
 * tags are equal and arguments match element by element.
 */
using System;

namespace Obriren.Items
{
    public sealed class ItemTagSpec : IEquatable<ItemTagSpec>
    {
        private readonly ItemTag _tag;
        /// <summary>
        /// Stored as passed, so later changes to the caller's array show through.
        /// </summary>
        private readonly string[] _arguments;

        public ItemTagSpec(
            ItemTag tag,
            string[] arguments
        )
        {
            _tag = tag;
            _arguments = arguments;
        }

        public ItemTag Tag => _tag;

        public ReadOnlySpan<string> Arguments => _arguments;

        public bool Equals(ItemTagSpec other)
        {
            if (other == null) return false;
            if (this == other) return true;
            return (
                Equals(_tag, other._tag)
                && Arguments.SequenceEqual(other.Arguments)
            );
        }

        public override bool Equals(object obj) =>
            Equals(obj as ItemTagSpec);

        /// <summary>
        /// Arguments are comma-joined, so ["a","b"] and ["a,b"] hash alike, which equality still
        /// separates.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(
                _tag,
                string.Join(",", _arguments)
            );
    }
}
