using System;
using System.Security.Cryptography;

namespace ALLATRO.Sim.Transport {
// The look as it travels: named by the first 8 bytes of its SHA-256,
// written as 16 lowercase hex digits.
public static class Looks {
	// Hard cap on an uploaded look.
	public const int MaxBytes = 256 * 1024;
	public const ulong None = 0UL;
	// Always the invariant culture.
	public static string ToHex(ulong hash) {
		return hash.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
	}

	// Strict: exactly sixteen hex digits.
	public static bool TryParseHex(string text, out ulong hash) {
		return ulong.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier,
			System.Globalization.CultureInfo.InvariantCulture, out hash) && text.Length == 16;
	}

	public static ulong HashOf(byte[] blob) {
		if (blob == null) throw new ArgumentNullException("blob");
		byte[] digest;
		using (var sha = SHA256.Create()) digest = sha.ComputeHash(blob);
		// The first eight bytes, little-endian (digest[0] is the low byte);
		// zero is reserved for None, so it is nudged to one.
		ulong h = 0;
		for (int i = 7; i >= 0; i--) h = (h << 8) | digest[i];
		return h == 0 ? 1 : h;
	}
}

// One seat's look in the host's seat table.
public struct SeatLook {
	public int Seat;
	public ulong Hash;

	public SeatLook(int seat, ulong hash) {
		Seat = seat;
		Hash = hash;
	}
}
}
