/*
 * Both outfit enums are backed by byte, so every member converts to a single byte.
 */
namespace ALLATRO.Game.Outfits
{
	public enum OutfitContext : byte
	{
		Display = 0,
		Play = 1,
	}

	public enum OutfitSlot : byte
	{
		Head = 0,
		Ears = 1,
		Hair = 2,
		Face = 3,
		Back = 4,
		Coat = 5,
		Hand = 6,
		Feet = 7,
		Inside = 8,
		Shell = 9,
	}
}
