using System;

namespace ALLATRO.Sim.Collection
{
	/// <summary>
	/// What one achievement hands over: a kind, the ref of what it grants, and optionally a finish
	/// and a colour.  Plain data, so it can be printed and compared.
	/// </summary>
	public readonly struct Reward : IEquatable<Reward>
	{
		public readonly Achievement Achievement;
		public readonly RewardKind Kind;

		/// <summary>The ref of what this reward grants.</summary>
		public readonly string Id;

		/// <summary>The finish that comes with the reward, or null where it has none.</summary>
		public readonly string Finish;

		/// <summary>
		/// The colour that comes with the reward, uppercase, or null.
		/// </summary>
		public readonly string Hex;

		public Reward(Achievement achievement, RewardKind kind, string id, string finish = null, string hex = null)
		{
			Achievement = achievement;
			Kind = kind;
			Id = id;
			Finish = finish;
			Hex = hex == null ? null : hex.ToUpperInvariant();
		}

		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append(RewardTable.KindName(Kind)).Append(' ').Append(Id);
			if (Finish != null || Hex != null)
			{
				sb.Append(" (");
				if (Finish != null) sb.Append(Finish);
				if (Finish != null && Hex != null) sb.Append(", ");
				if (Hex != null) sb.Append(Hex);
				sb.Append(')');
			}
			return sb.ToString();
		}

		public bool Equals(Reward other)
		{
			return Achievement == other.Achievement
				&& Kind == other.Kind
				&& string.Equals(Id, other.Id, StringComparison.Ordinal)
				&& string.Equals(Finish, other.Finish, StringComparison.Ordinal)
				&& string.Equals(Hex, other.Hex, StringComparison.Ordinal);
		}

		public override bool Equals(object obj)
		{
			return obj is Reward reward && Equals(reward);
		}

		public override int GetHashCode()
		{
			return ((int) Achievement * 31 + (int) Kind * 7 + (Id == null ? 0 : Id.Length));
		}
	}
}
