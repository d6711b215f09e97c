/*
 * Spells an int in Russian words by splitting it into three-digit groups and naming each group
 * from the tables of hundreds, tens, units and group names. The group name takes its singular, few
 * or many form from the group's last digits, and thousands use the feminine forms for one and two.
 */
using System.Collections.Generic;

namespace SolteTia.Extensions
{
	/// <summary>
	/// Расширения для целых чисел
	/// </summary>
	public static class IntExtensions
	{
		private static readonly Dictionary<NumberRank, string[]> _words = new Dictionary<NumberRank, string[]>
		{
			{ NumberRank.еденицы, new[] { "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
				"десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" } },
			{ NumberRank.десятки, new[] { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" } },
			{ NumberRank.сотни, new[] { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" } }
		};

		// Названия разрядов тысяч: для 1, для 2-4, для 5-20 (и 0)
		private static readonly string[][] _groups =
		{
			new[] { "", "", "" },
			new[] { "тысяча", "тысячи", "тысяч" },
			new[] { "миллион", "миллиона", "миллионов" },
			new[] { "миллиард", "миллиарда", "миллиардов" }
		};

		/// <summary>
		/// Число прописью (например, 21 - "двадцать один")
		/// </summary>
		public static string IntToRuString(this int number)
		{
			if (number == 0)
				return "ноль";

			// Widening to long lets int.MinValue be negated, since 2147483648 fits in long but not
			// in int.
			long value = number;
			var parts = new List<string>();
			if (value < 0)
			{
				parts.Add("минус");
				value = -value;
			}

			var groups = new List<int>();
			// Groups are stored lowest first, so 1234567 gives [567, 234, 1], and the loop below
			// reads them from the top. An int never needs more than four groups, matching the four
			// rows of _groups.
			for (; value > 0; value /= 1000)
				groups.Add((int)(value % 1000));

			for (int g = groups.Count - 1; g >= 0; g--)
			{
				int triad = groups[g];
				// A zero group adds neither words nor its name, so 1000000 reads as один миллион.
				if (triad == 0)
					continue;

				int hundreds = triad / 100;
				int rest = triad % 100;
				if (hundreds > 0)
					parts.Add(_words[NumberRank.сотни][hundreds]);
				if (rest >= 20)
				{
					parts.Add(_words[NumberRank.десятки][rest / 10]);
					rest %= 10;
				}
				if (rest > 0)
				{
					// тысячи - женского рода: "одна тысяча", "две тысячи"
					if (g == 1 && rest == 1)
						parts.Add("одна");
					else if (g == 1 && rest == 2)
						parts.Add("две");
					else
						parts.Add(_words[NumberRank.еденицы][rest]);
				}

				if (g > 0)
				{
					int lastTwo = triad % 100;
					int last = triad % 10;
					// For 21000 the group is 21 with last digit 1, giving тысяча and so двадцать
					// одна тысяча. For 12000 the 11-19 case applies, giving двенадцать тысяч.
					int form = lastTwo >= 11 && lastTwo <= 19 ? 2 : last == 1 ? 0 : last >= 2 && last <= 4 ? 1 : 2;
					parts.Add(_groups[g][form]);
				}
			}

			return string.Join(" ", parts);
		}
	}
}
