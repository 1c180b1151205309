/*
 * Builds an item's description from its specs, one line per spec joined by newlines, and returns
 * an empty string for a null item.
 */
using System.Linq;
using Obriren.Items;

namespace Obriren.UI
{
	public static class ItemDescriptionBuilder
	{
		public static string Build(Item item)
		{
			if (item is null)
			{
				return string.Empty;
			}

			var lines = item.GetSpecs()
				.Select(spec =>
				{
					var line = spec.Tag.Description.Render();

					if (spec.Arguments.Length > 0)
					{
						var arg = spec.Arguments[0];

						// Only the first argument is shown. A number gets a plus sign, plus a
						// percent sign for tag ids 34 and 36, so "X" with "5" becomes "X: +5%".
						if (float.TryParse(arg, out var number))
						{
							var suffix = spec.Tag.Id == "34" || spec.Tag.Id == "36" ? "%" : "";
							line = $"{line}: +{number}{suffix}";
						}
						else
						{
							line = $"{line}: {arg}";
						}
					}

					return line;
				})
				.ToList();

			return string.Join("\n", lines);
		}
	}
}
