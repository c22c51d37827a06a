/*
 * Declares the game's small enumerations, and every member pins its integer value explicitly, so
 * casts to and from int stay the same even if members are reordered or new ones are added between
 * them.
 */
namespace ALLATRO.Game
{
	public enum CreateKind
	{
		Draletro = 0,
		Map = 1,
	}

	public enum LaunchMode
	{
		Dev = 0,
		World = 1,
		Practice = 2,
	}

	public enum RenderLookKind
	{
		None = 0,
		Toon = 1,
		Ink = 2,
		Paint = 3,
	}

	public enum SceneryZone
	{
		Far = 0,
		Edge = 1,
		Near = 2,
	}

	public enum ToastKind
	{
		Info = 0,
		Success = 1,
		Warning = 2,
		Soon = 3,
	}

	/// <summary>
	/// Values run from 0 to 13 with no gaps, so the highest member equals the member count minus
	/// one.
	/// </summary>
	public enum VfxSlot
	{
		Explosion = 0,
		BoxBreak = 1,
		LootCollect = 2,
		LootDestroyed = 3,
		Melt = 4,
		TrapPlace = 5,
		TrapSink = 6,
		TrapRise = 7,
		TrapRearm = 8,
		TargetReveal = 9,
		TargetCapture = 10,
		PlayerOut = 11,
		PlayerFling = 12,
		ExplosionArm = 13,
	}

	public enum VisualSlot
	{
		Crate = 0,
		CollectibleBox = 1,
		GlassCase = 2,
		TargetCase = 3,
		Trap = 4,
		Bomb = 5,
		FloorTile = 6,
		Pit = 7,
		Player = 8,
		Door = 9,
		CrateFragments = 10,
		CollectibleBoxFragments = 11,
		GlassCaseFragments = 12,
		TargetCaseFragments = 13,
	}

	public enum WeatherZone
	{
		Board = 0,
		Far = 1,
		Rim = 2,
	}

	public enum WorkshopExit
	{
		None = 0,
		Title = 1,
		World = 2,
	}
}
