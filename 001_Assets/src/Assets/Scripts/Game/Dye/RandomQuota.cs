using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ALLATRO.Game.Dye
{
/// <summary>
/// How many fresh random looks a player has used today, capped at <see cref="PerDay"/>. The count
/// is kept in a small file in the profile directory as "day count"; a new day starts at zero.
/// </summary>
public static class RandomQuota
{
    public const int PerDay = 3;

    private const string FileName = "random.txt";
    private static string _path;
    private static string _day;
    private static int _used;

    private static string Today
        => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Looks still available today.</summary>
    public static int Left
    {
        get
        {
            Load();
            return Mathf.Max(0, PerDay - _used);
        }
    }

    /// <summary>Spend a slot — true when one was left.</summary>
    public static bool TryUse()
    {
        Load();
        if (_used >= PerDay) return false;
        _used++;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, _day + " " + _used.ToString(CultureInfo.InvariantCulture) + "\n");
        }
        catch (Exception e) { Debug.LogWarning("[G2] random quota not saved: " + e.Message); }
        return true;
    }

    private static void Load()
    {
        string path = Path.Combine(Profiles.Directory, FileName);
        string day = Today;
        if (path == _path && day == _day) return;
        _path = path;
        _day = day;
        _used = 0;
        try
        {
            if (File.Exists(path))
            {
                string[] kv = File.ReadAllText(path).Trim().Split(' ');
                // Only TODAY's count carries; a new day is a fresh three.
                if (kv.Length == 2 && kv[0] == day
                    && int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                {
                    _used = Mathf.Clamp(n, 0, PerDay);
                }
            }
        }
        catch (Exception e) { Debug.LogWarning("[G2] random quota not read: " + e.Message); }
    }
}
}
