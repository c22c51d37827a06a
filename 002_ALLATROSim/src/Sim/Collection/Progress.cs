using System;

namespace ALLATRO.Sim.Collection
{
	/// <summary>
	/// One player's numbers against everything the game asks them to find.  Built fresh whenever a
	/// screen wants it and never stored, so it cannot disagree with the book it was read off.
	/// </summary>
	public sealed class Progress
	{
		public int DistinctCards;
		public int CardPercent;
		public int[] CardsPerGrade = new int[4];

		public int DistinctFigurines;
		public int FigurinePercent;
		public int[] FigurinesPerGrade = new int[4];

		public int UnlockedSuits;
		public int CompleteSuits;
		public int CompleteEcosystems;

		public int FourOfAKinds;
		public int StraightFlushes;

		/// <summary>Captures, and those of jokers, from the play record.</summary>
		public int Centres;
		public int JokerCentres;

		public Achievement Achievements;

		/// <summary>Copies of both kinds above wood.</summary>
		public int RareCopies
		{
			get
			{
				int total = 0;
				for (int grade = (int) MaterialGrade.Silver; grade < 4; grade++)
					total += CardsPerGrade[grade] + FigurinesPerGrade[grade];
				return total;
			}
		}

		/// <summary>
		/// The whole tally.  <paramref name="stats"/> is null when no play record exists, so the
		/// centre line simply reads zero.
		/// </summary>
		public static Progress Of(CollectionBook book, PlayStats stats)
		{
			if (book == null) throw new ArgumentNullException("book");
			Progress progress = new Progress();

			progress.DistinctCards = book.DistinctCards;
			progress.CardPercent = progress.DistinctCards * 100 / 54;
			progress.CardsPerGrade = book.CopiesPerGrade(CollectionKind.Card);

			progress.DistinctFigurines = book.DistinctFigurines;
			progress.FigurinePercent = progress.DistinctFigurines * 100 / 48;
			progress.FigurinesPerGrade = book.CopiesPerGrade(CollectionKind.Figurine);

			progress.UnlockedSuits = book.UnlockedSuits();
			for (int suit = 0; suit < 4; suit++)
			{
				if (WorldTopology.HasSuit(progress.UnlockedSuits, (Suit) suit)) progress.CompleteSuits++;
				if (book.EcosystemComplete((Suit) suit)) progress.CompleteEcosystems++;
			}

			progress.FourOfAKinds = ALLATRO.Sim.Collection.Achievements.FourOfAKindRanks(book).Count;
			progress.StraightFlushes = ALLATRO.Sim.Collection.Achievements.StraightFlushSuits(book);

			progress.Centres = stats == null ? 0 : stats.Captures;
			progress.JokerCentres = stats == null ? 0 : stats.JokerCaptures;

			progress.Achievements = ALLATRO.Sim.Collection.Achievements.Evaluate(book);
			return progress;
		}

		/// <summary>One line of it, for printing.</summary>
		public string Describe()
		{
			System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("cards ").Append(DistinctCards.ToString(inv)).Append('/').Append(54.ToString(inv));
			sb.Append(" (").Append(CardPercent.ToString(inv)).Append(" %) ").Append(Grades(CardsPerGrade));
			sb.Append(", figurines ").Append(DistinctFigurines.ToString(inv)).Append('/').Append(48.ToString(inv));
			sb.Append(" (").Append(FigurinePercent.ToString(inv)).Append(" %) ").Append(Grades(FigurinesPerGrade));
			sb.Append(", suits ").Append(CompleteSuits.ToString(inv)).Append(", ecosystems ").Append(CompleteEcosystems.ToString(inv));
			sb.Append(", four of a kind ").Append(FourOfAKinds.ToString(inv)).Append(", straight flush ").Append(StraightFlushes.ToString(inv));
			sb.Append(", centres ").Append(Centres.ToString(inv)).Append(" (joker ").Append(JokerCentres.ToString(inv)).Append(')');
			sb.Append(", achievements: ").Append(ALLATRO.Sim.Collection.Achievements.Describe(Achievements));
			return sb.ToString();
		}

		private static string Grades(int[] per)
		{
			System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
			return "w" + per[0].ToString(inv) + " s" + per[1].ToString(inv) + " g" + per[2].ToString(inv) + " c" + per[3].ToString(inv);
		}
	}
}
