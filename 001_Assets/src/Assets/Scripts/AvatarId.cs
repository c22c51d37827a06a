using System;
using ALLATRO.Sim.Transport;

namespace ALLATRO.Game
{
    /// <summary>
    /// WHICH AVATAR a name is drawn with: the name, the look's hash, whether it is the
    /// running save's own, and the body the look is posed on, carried together as one value.
    /// </summary>
    public readonly struct AvatarId : IEquatable<AvatarId>
    {
        /// <summary>Empty only when nothing has been bound yet; a blank never resolves.</summary>
        public readonly string Name;

        /// <summary>0 means no look hash is carried.</summary>
        public readonly ulong Hash;

        /// <summary>The running save's own avatar.</summary>
        public readonly bool Local;

        /// <summary>Which body this look is posed on; -1 when not known.</summary>
        public readonly int Body;

        AvatarId(string name, ulong hash, bool local, int body)
        {
            Name = name ?? "";
            Hash = hash;
            Local = local;
            Body = body;
        }

        /// <summary>The avatar this name is wearing, whoever the name belongs to.</summary>
        public static AvatarId Of(string name, ulong hash)
            => new AvatarId(name, hash, false, -1);

        /// <summary>As `Of` with the body the look is posed on.</summary>
        public static AvatarId Seat(string name, ulong hash, int body)
            => new AvatarId(name, hash, false, body);

        /// <summary>The running save's own avatar: the name says it AND the flag says whose save.</summary>
        public static AvatarId Account(string name) => new AvatarId(name, 0, true, -1);

        /// <summary>False for the empty id every seat starts as.</summary>
        public bool IsSet => !string.IsNullOrEmpty(Name) || Hash != 0;

        /// <summary>Compares the hash, the save flag and the body; the name only counts while there is no hash.</summary>
        public bool Equals(AvatarId o) => Hash == o.Hash && Local == o.Local && Body == o.Body && (
            Hash != 0 ? true : string.Equals(Name, o.Name, StringComparison.OrdinalIgnoreCase));
        public override bool Equals(object obj) => obj is AvatarId o && Equals(o);

        /// <summary>Agrees with Equals: the name folds IN only while there is no hash, so two ids can never hash apart while comparing equal.</summary>
        public override int GetHashCode() => Hash == 0
            ? StringComparer.OrdinalIgnoreCase.GetHashCode(Name) ^ (Local ? unchecked((int)0x5BD1E995) : 0) ^ (Body * 397)
            : Hash.GetHashCode() ^ (Body * 397);
        public override string ToString() => (Local ? "save " : "") + Name
            + (Hash != 0 ? " " + Looks.ToHex(Hash) : "") + (Body >= 0 ? " body " + Body : "");
    }
}
